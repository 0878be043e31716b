using LanveRix.RPC;

namespace External.MonasNet.Messages
{
    /// <summary>
    /// A message about one driver's state, sent to the dispatcher that owns the driver.
    /// </summary>
    public abstract class CommonMessage : RPCMessage
    {
        public int StateID;
        public string StateName;
        public string StateText;
        public string DriverName;
        public int DriverID;

        protected CommonMessage()
            : this(0, "", "", "", 0)
        {
        }

        protected CommonMessage(int stateID, string stateName, string stateText, string driverName, int driverID)
        {
            StateID = stateID;
            StateName = stateName;
            StateText = stateText;
            DriverName = driverName;
            DriverID = driverID;
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write(StateID);
            w.Write(StateName ?? "");
            w.Write(StateText ?? "");
            w.Write(DriverName ?? "");
            w.Write(DriverID);
        }

        public override void ReadData(RPCReader r)
        {
            StateID = r.ReadInt32();
            StateName = r.ReadString();
            StateText = r.ReadString();
            DriverName = r.ReadString();
            DriverID = r.ReadInt32();
        }
    }

    /// <summary>
    /// The driver has held its state past the state's time.
    /// </summary>
    [RPCID(1001)]
    public class StateTimeout : CommonMessage
    {
        public StateTimeout()
        {
        }

        public StateTimeout(int stateID, string stateName, string stateText, string driverName, int driverID)
            : base(stateID, stateName, stateText, driverName, driverID)
        {
        }
    }

    /// <summary>
    /// A state request of the driver is no longer pending.
    /// </summary>
    [RPCID(1002)]
    public class CancelStateRequest : CommonMessage
    {
        public CancelStateRequest()
        {
        }

        public CancelStateRequest(int stateID, string stateName, string stateText, string driverName, int driverID)
            : base(stateID, stateName, stateText, driverName, driverID)
        {
        }
    }

    /// <summary>
    /// The driver asks for a free state. The dispatcher answers with the same message: StateID
    /// equal to NewStateID approves it, anything else refuses it.
    /// </summary>
    [RPCID(1003)]
    public class StateRequest : CommonMessage
    {
        public int NewStateID;

        public StateRequest()
        {
        }

        public StateRequest(int stateID, string stateName, string stateText, string driverName, int driverID, int newStateID)
            : base(stateID, stateName, stateText, driverName, driverID)
        {
            NewStateID = newStateID;
        }

        public override void WriteData(RPCWriter w)
        {
            base.WriteData(w);
            w.Write(NewStateID);
        }

        public override void ReadData(RPCReader r)
        {
            base.ReadData(r);
            NewStateID = r.ReadInt32();
        }
    }

    /// <summary>
    /// The driver waits for the finish of its event. The dispatcher answers with DoFinish set to
    /// finish it, or cleared to send the crew back to the object.
    /// </summary>
    [RPCID(1004)]
    public class RPCConfirmFinish : CommonMessage
    {
        public bool DoFinish;
        public int Tag = -1;

        public RPCConfirmFinish()
        {
        }

        public RPCConfirmFinish(int stateID, string stateName, string stateText, string driverName, int driverID, bool doFinish)
            : base(stateID, stateName, stateText, driverName, driverID)
        {
            DoFinish = doFinish;
        }

        public RPCConfirmFinish(int stateID, string stateName, string stateText, string driverName, int driverID, bool doFinish, int tag)
            : this(stateID, stateName, stateText, driverName, driverID, doFinish)
        {
            Tag = tag;
        }

        public override void WriteData(RPCWriter w)
        {
            base.WriteData(w);
            w.Write(DoFinish);
            w.Write(Tag);
        }

        public override void ReadData(RPCReader r)
        {
            base.ReadData(r);
            DoFinish = r.ReadBoolean();
            Tag = r.ReadInt32();
        }
    }
}
