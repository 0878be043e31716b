/*
 * Message with an empty body, sent for its type alone.
 */
using LanveRix.RPC;
namespace LanveRix.Messages
{
    [RPCID(3)]
    public class RPCRelogin : RPCMessage
    {
        public override void WriteData(RPCWriter w)
        {
        }
        public override void ReadData(RPCReader r)
        {
        }
    }
}
