using System;
using LanveRix.RPC;

namespace LanveRix.Data
{
    /// <summary>
    /// A position reported by a device.
    /// </summary>
    public class Location
    {
        public static readonly Location Empty = new Location(0.0, 0.0);

        public double Latitude;
        public double Longitude;
        public SignalQuality Quality;
        public DateTime TimeStamp;
        public float Heading;
        public float Speed;
        public float Altitude;

        public Location()
        {
            TimeStamp = DateTime.Now;
        }

        public Location(double lat, double lon)
            : this()
        {
            Latitude = lat;
            Longitude = lon;
        }

        public Location Copy()
        {
            return (Location)MemberwiseClone();
        }

        public void WriteData(RPCWriter w)
        {
            w.Write(Latitude);
            w.Write(Longitude);
            w.Write((byte)Quality);
            w.Write(TimeStamp.ToBinary());
            w.Write(Heading);
            w.Write(Speed);
            w.Write(Altitude);
        }

        public void ReadData(RPCReader r)
        {
            Latitude = r.ReadDouble();
            Longitude = r.ReadDouble();
            Quality = (SignalQuality)r.ReadByte();
            TimeStamp = DateTime.FromBinary(r.ReadInt64());
            Heading = r.ReadSingle();
            Speed = r.ReadSingle();
            Altitude = r.ReadSingle();
        }
    }
}
