/*
 * Sends one optional GPS location: a presence flag, then the location's own data only when the
 * flag is true. A missing location leaves Location unset on read.
 */
using LanveRix.RPC;
using LanveRix.Data;
namespace LanveRix.Messages
{
    [RPCID(10)]
    public class RPCGPS : RPCMessage
    {
        public Location Location;
        public RPCGPS()
        {
        }

        public RPCGPS(Location loc)
        {
            Location = loc;
        }
        public override void WriteData(RPCWriter w)
        {
            bool b = Location != null;
            w.Write(b);
            if (b)
                Location.WriteData(w);
        }
        public override void ReadData(RPCReader r)
        {
            bool b = r.ReadBoolean();
            if (b)
            {
                Location = new Location();
                Location.ReadData(r);
            }
        }
    }
}
