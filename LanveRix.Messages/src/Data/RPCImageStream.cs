/*
 * Carries one chunk of an image stream: the image ID, the chunk index, a length, a quality flag
 * and the raw bytes, in that order.
 */
using System;
using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(203)]
    public sealed class RPCImageStream : RPCMessage
    {
        public int ID;
        public int Index;
        /// <summary>
        /// Length is sent exactly as given and is separate from Data.Length; the number of bytes
        /// actually written comes from the array itself.
        /// </summary>
        public int Length;
        public bool Quality;
        public byte[] Data;

        public RPCImageStream() : base() { }

        public RPCImageStream(int id,int index, int length, bool quality, byte[] data)
        {
            ID = id;
            Index = index;
            Length = length;
            this.Data = data;
            Quality = quality;
        }

        public sealed override void WriteData(RPCWriter w)
        {
            w.Write(this.ID);
            w.Write(this.Index);
            w.Write(this.Length);
            w.Write(this.Quality);
            w.Write(this.Data.Length);
            w.Write(this.Data, 0, this.Data.Length);
        }

        public sealed override void ReadData(RPCReader r)
        {
            this.ID = r.ReadInt32();
            this.Index = r.ReadInt32();
            this.Length = r.ReadInt32();
            this.Quality = r.ReadBoolean();
            // The inner ReadInt32 runs first and reads the byte count that WriteData placed just
            // before the bytes. For example, a count of 4096 makes ReadBytes take the next 4096
            // bytes.
            this.Data = r.ReadBytes(r.ReadInt32());
        }
    }
}
