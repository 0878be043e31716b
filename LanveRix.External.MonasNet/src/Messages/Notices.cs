using LanveRix.RPC;

namespace LanveRix.External.MonasNet.Messages
{
    /// <summary>
    /// A message that carries nothing but its kind.
    /// </summary>
    public abstract class Notice : RPCMessage
    {
        public override void WriteData(RPCWriter w)
        {
        }

        public override void ReadData(RPCReader r)
        {
        }
    }

    /// <summary>Asks to cancel the queued events whose Monas event is gone.</summary>
    [RPCID(1030)]
    public class CheckHealth : Notice
    {
    }

    [RPCID(1031)]
    public class DriverListChanged : Notice
    {
    }

    [RPCID(1032)]
    public class StateListChanged : Notice
    {
    }

    [RPCID(1033)]
    public class ZoneListChanged : Notice
    {
    }

    [RPCID(1034)]
    public class NoteListChanged : Notice
    {
    }

    public enum MessageOperation
    {
        SendTo,
        SendToAll,
        SendToAllExcept,
        SendToOwner
    }

    public enum MessageImportanceLevel
    {
        Low,
        Medium,
        High
    }
}
