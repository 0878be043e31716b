using LanveRix.RPC;

namespace LanveRix.Data
{
    /// <summary>
    /// A prepared note a crew can pick, in its list position.
    /// </summary>
    public class EventNote
    {
        public int ID;
        public string Note;
        public int Position;

        public EventNote()
        {
        }

        public EventNote(int id, string note, int position)
        {
            ID = id;
            Note = note;
            Position = position;
        }

        public void WriteData(RPCWriter w)
        {
            w.Write(ID);
            w.Write(Note ?? "");
            w.Write(Position);
        }

        public void ReadData(RPCReader r)
        {
            ID = r.ReadInt32();
            Note = r.ReadString();
            Position = r.ReadInt32();
        }
    }
}
