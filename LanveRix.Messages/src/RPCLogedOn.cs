/*
 * Message with no fields: WriteData and ReadData write and read nothing, so only the message's
 * type is sent.
 */
using LanveRix.RPC;
using LanveRix.Data;
namespace LanveRix.Messages
{
    [RPCID(5)]
    public class RPCLogedOn : RPCMessage
    {
        public RPCLogedOn()
        {
        }

        public override void WriteData(RPCWriter w)
        {
        }
        public override void ReadData(RPCReader r)
        {
        }
    }
}
