using System.Collections.Generic;
using LanveRix.Data;
using LanveRix.RPC;

namespace LanveRix.External.MonasNet.Messages
{
    /// <summary>
    /// A driver's state has changed, or, with no driver named, the driver data should be read
    /// again. A dispatcher sends it to set a driver's state.
    /// </summary>
    [RPCID(1010)]
    public class RPCDriverStateChanged : RPCMessage
    {
        public int DriverID;
        public int StateID;
        public string DriverName = "";

        public RPCDriverStateChanged()
        {
        }

        public RPCDriverStateChanged(int driverID, int stateID, string driverName)
        {
            DriverID = driverID;
            StateID = stateID;
            DriverName = driverName ?? "";
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write(DriverID);
            w.Write(StateID);
            w.Write(DriverName ?? "");
        }

        public override void ReadData(RPCReader r)
        {
            DriverID = r.ReadInt32();
            StateID = r.ReadInt32();
            DriverName = r.ReadString();
        }
    }

    [RPCID(1011)]
    public class DriverGPSChanged : RPCMessage
    {
        public int DriverID;
        public string DriverName;
        public Location Location;

        public DriverGPSChanged()
        {
        }

        public DriverGPSChanged(int driverID, string driverName, Location location)
        {
            DriverID = driverID;
            DriverName = driverName;
            Location = location;
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write(DriverID);
            w.Write(DriverName ?? "");
            (Location ?? Location.Empty).WriteData(w);
        }

        public override void ReadData(RPCReader r)
        {
            DriverID = r.ReadInt32();
            DriverName = r.ReadString();
            Location = new Location();
            Location.ReadData(r);
        }
    }

    /// <summary>
    /// How many drivers the licence allows, and the ids of the drivers loaded.
    /// </summary>
    [RPCID(1012)]
    public class Feature_MaxDrivers : RPCMessage
    {
        public int Count;
        public readonly List<int> Drivers = new List<int>();

        public Feature_MaxDrivers()
        {
        }

        public Feature_MaxDrivers(int count)
        {
            Count = count;
        }

        public void AddDriver(int driverID)
        {
            Drivers.Add(driverID);
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write(Count);
            w.Write(Drivers.Count);
            foreach (int id in Drivers)
                w.Write(id);
        }

        public override void ReadData(RPCReader r)
        {
            Count = r.ReadInt32();
            for (int i = r.ReadInt32(); i > 0; i--)
                Drivers.Add(r.ReadInt32());
        }
    }

    public enum Operation
    {
        DriverOperation,
        StateOperation
    }

    public enum OwneshipType
    {
        Take,
        Change
    }

    /// <summary>
    /// A dispatcher asks to take (Take) or give up (any other type) a driver; the answer says
    /// whether it owns the driver now.
    /// </summary>
    [RPCID(1013)]
    public class OwnershipRequest : RPCMessage
    {
        public int DriverID;
        public bool OwnershipAllowed;
        public Operation PendingOperation;
        public OwneshipType RequestType;
        public int Tag;

        public OwnershipRequest()
        {
        }

        public OwnershipRequest(int driverID, bool allowed, Operation pendingOperation, OwneshipType requestType, int tag)
        {
            DriverID = driverID;
            OwnershipAllowed = allowed;
            PendingOperation = pendingOperation;
            RequestType = requestType;
            Tag = tag;
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write(DriverID);
            w.Write(OwnershipAllowed);
            w.Write((int)PendingOperation);
            w.Write((int)RequestType);
            w.Write(Tag);
        }

        public override void ReadData(RPCReader r)
        {
            DriverID = r.ReadInt32();
            OwnershipAllowed = r.ReadBoolean();
            PendingOperation = (Operation)r.ReadInt32();
            RequestType = (OwneshipType)r.ReadInt32();
            Tag = r.ReadInt32();
        }
    }
}
