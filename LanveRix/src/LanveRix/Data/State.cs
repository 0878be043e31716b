using System;
using LanveRix.RPC;

namespace LanveRix.Data
{
    /// <summary>
    /// A driver state as the device shows it: its name, how long it may be held and its colour.
    /// </summary>
    public class State
    {
        public int ID;
        public string Name;
        public TimeSpan Time;
        public Colour Colour;

        public State()
        {
            Name = "";
            Colour = new Colour();
        }

        public State(int id, string name, TimeSpan time, Colour colour)
        {
            ID = id;
            Name = name;
            Time = time;
            Colour = colour;
        }

        public void WriteData(RPCWriter w)
        {
            w.Write(ID);
            w.Write(Name ?? "");
            w.Write(Time.Ticks);
            (Colour ?? new Colour()).WriteData(w);
        }

        public void ReadData(RPCReader r)
        {
            ID = r.ReadInt32();
            Name = r.ReadString();
            Time = TimeSpan.FromTicks(r.ReadInt64());
            Colour = new Colour();
            Colour.ReadData(r);
        }
    }
}
