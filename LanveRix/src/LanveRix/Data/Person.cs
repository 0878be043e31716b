using LanveRix.RPC;

namespace LanveRix.Data
{
    /// <summary>
    /// A contact person of the event's object.
    /// </summary>
    public class Person
    {
        public int ID;
        public string Name;

        public Person()
        {
        }

        public Person(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public void WriteData(RPCWriter w)
        {
            w.Write(ID);
            w.Write(Name ?? "");
        }

        public void ReadData(RPCReader r)
        {
            ID = r.ReadInt32();
            Name = r.ReadString();
        }
    }
}
