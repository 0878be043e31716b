using LanveRix.External.MonasNet;
using LanveRix.RPC;

namespace LanveRix.RPC.PowerMessages
{
    /// <summary>
    /// Keeps the dispatcher connections busy; it carries nothing.
    /// </summary>
    [RPCID(1040)]
    public class ManagerPing : RPCMessage
    {
        public override void WriteData(RPCWriter w)
        {
        }

        public override void ReadData(RPCReader r)
        {
        }
    }

    /// <summary>
    /// Sent empty to a new dispatcher, which answers with its user id.
    /// </summary>
    [RPCID(1041)]
    public class RPCUserID : RPCMessage
    {
        public int UserID = -1;

        public override void WriteData(RPCWriter w)
        {
            w.Write(UserID);
        }

        public override void ReadData(RPCReader r)
        {
            UserID = r.ReadInt32();
        }
    }

    public enum NetworkStatus
    {
        Sending,
        Success,
        Fail
    }

    public class MessageQueueItem
    {
        public RPCMessage Message;
        public LanveRix.External.MonasNet.Messages.MessageOperation Operation;
        public int UserID;
        public ManagerUser User;
    }
}
