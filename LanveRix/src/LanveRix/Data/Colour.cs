using LanveRix.RPC;

namespace LanveRix.Data
{
    public class Colour
    {
        public byte R;
        public byte G;
        public byte B;

        public Colour()
        {
        }

        public Colour(int r, int g, int b)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
        }

        public void WriteData(RPCWriter w)
        {
            w.Write(R);
            w.Write(G);
            w.Write(B);
        }

        public void ReadData(RPCReader r)
        {
            R = r.ReadByte();
            G = r.ReadByte();
            B = r.ReadByte();
        }
    }
}
