/*
 * Asks for the image of the entity with the given ID at a given width and height. The three
 * integers are written and read back in the order ID, Width, Height.
 */
using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(202)]
    public sealed class RPCEntityImageRequest : RPCMessage
    {
        public int ID;
        public int Width;
        public int Height;
        public RPCEntityImageRequest() : base() { }
        public RPCEntityImageRequest(int id, int width, int height)
        {
            this.ID = id;
            this.Width = width;
            this.Height = height;
        }

        public sealed override void WriteData(RPCWriter w)
        {
            w.Write(this.ID);
            w.Write(this.Width);
            w.Write(this.Height);
        }

        /// <summary>
        /// No range check is made, so a zero or negative size passes through unchanged.
        /// </summary>
        public sealed override void ReadData(RPCReader r)
        {
            ID = r.ReadInt32();
            Width = r.ReadInt32();
            Height = r.ReadInt32();
        }
    }
}
