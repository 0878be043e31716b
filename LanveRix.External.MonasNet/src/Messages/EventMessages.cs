using LanveRix.RPC;

namespace LanveRix.External.MonasNet.Messages
{
    public enum AssignmentResult
    {
        OK,
        Queued,
        Failed,
        Taken
    }

    /// <summary>
    /// A dispatcher gives a Monas event to a driver; the answer repeats the request with its
    /// result.
    /// </summary>
    [RPCID(1020)]
    public class AssignEvent : RPCMessage
    {
        public int DriverId;
        public int MonasEventId;
        public AssignmentResult Result;

        public AssignEvent()
        {
        }

        public AssignEvent(AssignEvent source, AssignmentResult result)
        {
            DriverId = source.DriverId;
            MonasEventId = source.MonasEventId;
            Result = result;
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write(DriverId);
            w.Write(MonasEventId);
            w.Write((int)Result);
        }

        public override void ReadData(RPCReader r)
        {
            DriverId = r.ReadInt32();
            MonasEventId = r.ReadInt32();
            Result = (AssignmentResult)r.ReadInt32();
        }
    }

    /// <summary>
    /// A request about one driver and one event.
    /// </summary>
    public abstract class DriverEventRequest : RPCMessage
    {
        public int DriverID;
        public int EventID;

        public override void WriteData(RPCWriter w)
        {
            w.Write(DriverID);
            w.Write(EventID);
        }

        public override void ReadData(RPCReader r)
        {
            DriverID = r.ReadInt32();
            EventID = r.ReadInt32();
        }
    }

    /// <summary>
    /// Takes an event (the driver's navigator event id) away from a driver.
    /// </summary>
    [RPCID(1021)]
    public class UnassignEvent : DriverEventRequest
    {
    }

    /// <summary>
    /// Asks for a note on a Monas event.
    /// </summary>
    [RPCID(1022)]
    public class GenerateEventNote : RPCMessage
    {
        public enum NoteType
        {
            CrewComment,
            CrewPause,
            DispatcherComment
        }

        public int DriverId;
        public int MonasEventId;
        public int MonasUserId;
        public NoteType Type;

        public override void WriteData(RPCWriter w)
        {
            w.Write(DriverId);
            w.Write(MonasEventId);
            w.Write(MonasUserId);
            w.Write((int)Type);
        }

        public override void ReadData(RPCReader r)
        {
            DriverId = r.ReadInt32();
            MonasEventId = r.ReadInt32();
            MonasUserId = r.ReadInt32();
            Type = (NoteType)r.ReadInt32();
        }
    }

    /// <summary>
    /// Asks to store the driver's last position as the coordinates of the Monas event's object.
    /// </summary>
    [RPCID(1023)]
    public class SetObjectCoordinates : DriverEventRequest
    {
    }

    public enum SetObjectCoordinateResult
    {
        DriverNotFound,
        GpsZero,
        FailedToRetrieveObjectID,
        FailedToSaveCoordinates,
        Success
    }

    [RPCID(1024)]
    public class SetObjectCoordinatesResponse : RPCMessage
    {
        public double Latitude;
        public double Longitude;
        public string ObjectNumber;
        public SetObjectCoordinateResult Result;

        public SetObjectCoordinatesResponse()
        {
        }

        public SetObjectCoordinatesResponse(double latitude, double longitude, string objectNumber, SetObjectCoordinateResult result)
        {
            Latitude = latitude;
            Longitude = longitude;
            ObjectNumber = objectNumber;
            Result = result;
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write(Latitude);
            w.Write(Longitude);
            w.Write(ObjectNumber ?? "");
            w.Write((int)Result);
        }

        public override void ReadData(RPCReader r)
        {
            Latitude = r.ReadDouble();
            Longitude = r.ReadDouble();
            ObjectNumber = r.ReadString();
            Result = (SetObjectCoordinateResult)r.ReadInt32();
        }
    }
}
