/*
 * Message with an empty body; only its type is sent.
 */
using LanveRix.RPC;
namespace LanveRix.Messages
{
    [RPCID(4)]
    public class RPCLogout : RPCMessage
    {
        public override void WriteData(RPCWriter w)
        {
        }
        public override void ReadData(RPCReader r)
        {
        }
    }
}
