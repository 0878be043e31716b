using System;
using System.Collections.Generic;
using LanveRix.RPC;

namespace LanveRix.Data
{
    /// <summary>
    /// The event a crew works on: the object, where it is, and the time given for each step.
    /// </summary>
    public class Entity
    {
        public int ID;
        public string ObjectID;
        public string Activities;
        public string ObjectName;
        public string Address;
        public string City;
        public Location Location;
        public string Notes;
        public int EventDbId;
        public readonly Dictionary<CrewActivity, TimeSpan> Times = new Dictionary<CrewActivity, TimeSpan>();

        public Entity()
        {
        }

        public Entity(int id, string objectId, string activities, string objectName, string address, string city, Location location, string notes)
        {
            ID = id;
            ObjectID = objectId;
            Activities = activities;
            ObjectName = objectName;
            Address = address;
            City = city;
            Location = location;
            Notes = notes;
        }

        public void WriteData(RPCWriter w)
        {
            w.Write(ID);
            w.Write(ObjectID ?? "");
            w.Write(Activities ?? "");
            w.Write(ObjectName ?? "");
            w.Write(Address ?? "");
            w.Write(City ?? "");
            w.Write(Notes ?? "");
            w.Write(EventDbId);
            w.Write(Location != null);
            if (Location != null)
                Location.WriteData(w);
            w.Write(Times.Count);
            foreach (KeyValuePair<CrewActivity, TimeSpan> time in Times)
            {
                w.Write((byte)time.Key);
                w.Write(time.Value.Ticks);
            }
        }

        public void ReadData(RPCReader r)
        {
            ID = r.ReadInt32();
            ObjectID = r.ReadString();
            Activities = r.ReadString();
            ObjectName = r.ReadString();
            Address = r.ReadString();
            City = r.ReadString();
            Notes = r.ReadString();
            EventDbId = r.ReadInt32();
            Location = null;
            if (r.ReadBoolean())
            {
                Location = new Location();
                Location.ReadData(r);
            }
            Times.Clear();
            for (int i = r.ReadInt32(); i > 0; i--)
            {
                CrewActivity activity = (CrewActivity)r.ReadByte();
                Times[activity] = TimeSpan.FromTicks(r.ReadInt64());
            }
        }
    }
}
