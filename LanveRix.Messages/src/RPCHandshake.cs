/*
 * Handshake message with an empty body. Version is never written or read, so it does not travel
 * with the message.
 */
using LanveRix.RPC;
using System;
namespace LanveRix.Messages
{
    [RPCID(7)]
    public class RPCHandshake : RPCMessage
    {
        public Version Version;

        public RPCHandshake()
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
