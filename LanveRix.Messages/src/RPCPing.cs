/*
 * Ping that carries a timestamp; the default constructor uses the local current time.
 */
using System;
using LanveRix.RPC;
using LanveRix.Data;
namespace LanveRix.Messages
{
    [RPCID(1)]
    public class RPCPing : RPCMessage
    {
        public DateTime Date;

        public RPCPing()
        {
            Date = DateTime.Now;
        }

        public RPCPing(DateTime Date)
        {
            this.Date = Date;
        }

        public override void WriteData(RPCWriter w)
        {
            // ToBinary packs the ticks together with the DateTimeKind, so FromBinary on the
            // reading side restores a time of the same kind.
            w.Write(this.Date.ToBinary());

        }
        public override void ReadData(RPCReader r)
        {
            long b = r.ReadInt64();
            this.Date = DateTime.FromBinary(b);
        }
    }
}
