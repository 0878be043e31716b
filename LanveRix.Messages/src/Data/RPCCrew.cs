/*
 * Wraps one optional Crew: WriteData sends a presence flag and adds the crew's own data only when
 * the flag is true. ReadData reads in the same order and leaves Crew untouched when the flag is
 * false.
 */
using LanveRix.Data;
using LanveRix.RPC;

namespace LanveRix.Messages.Data
{
    [RPCID(100)]
    public sealed class RPCCrew : RPCMessage
    {
        public Crew Crew;

        public sealed override void WriteData(RPCWriter w)
        {
            bool hasCrew = this.Crew != null;
            w.Write(hasCrew);
            if (hasCrew)
            {
                Crew.WriteData(w);
            }
        }

        public sealed override void ReadData(RPCReader r)
        {
            bool hasCrew = r.ReadBoolean();
            if (hasCrew)
            {
                Crew = new Crew();
                Crew.ReadData(r);
            }
        }
    }
}
