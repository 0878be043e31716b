/*
 * Reports a crew activity with its activation time and an integer tag, in a fixed order: the
 * activity as one byte, the time as its tick count, then the tag.
 */
using System;

using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(105)]
    public class RPCCrewActivity : RPCMessage
    {
        // Current Activity
        public CrewActivity Activity;
        public TimeSpan Activated;
        /// <summary>
        /// Stays -1 unless the three-argument constructor sets it or ReadData overwrites it.
        /// </summary>
        public int Tag = -1;
        public RPCCrewActivity() { }
        public RPCCrewActivity(CrewActivity act) { Activity = act; }
        public RPCCrewActivity(CrewActivity act, TimeSpan Activated)
        {
            Activity = act;
            this.Activated = Activated;
        }
        public RPCCrewActivity(CrewActivity act, TimeSpan Activated, int Tag)
        {
            Activity = act;
            this.Activated = Activated;
            this.Tag = Tag;
        }

        public override void WriteData(RPCWriter w)
        {
            w.Write((byte)Activity);
            // Sending Ticks keeps the TimeSpan's full precision, and TimeSpan.FromTicks on the
            // reading side restores the exact value.
            w.Write(Activated.Ticks);
            w.Write(Tag);
        }

        public override void ReadData(RPCReader r)
        {
            Activity = (CrewActivity)r.ReadByte();
            Activated = TimeSpan.FromTicks(r.ReadInt64());
            Tag = r.ReadInt32();
        }
    }
}
