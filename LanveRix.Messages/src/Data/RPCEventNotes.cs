/*
 * Sends a list of event notes as a count followed by each note's own serialized data, and reads
 * them back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(108)]
    public sealed class RPCEventNotes : RPCMessage
    {
        public readonly List<EventNote> EventsNotes;

        public RPCEventNotes()
        {
            this.EventsNotes = new List<EventNote>();
        }

        public RPCEventNotes(IEnumerable<EventNote> enumerator)
        {
            // Copies the notes into a new list, so later changes to the source sequence do not
            // affect the message.
            this.EventsNotes = new List<EventNote>(enumerator);
        }

        public sealed override void WriteData(RPCWriter w)
        {
            w.Write(this.EventsNotes.Count);
            

            for (int i = 0; i < this.EventsNotes.Count; i++)
            {
                this.EventsNotes[i].WriteData(w);
            }
        }

        public sealed override void ReadData(RPCReader r)
        {
            int count = r.ReadInt32();
            // Appends to EventsNotes rather than replacing its contents, so a reused instance
            // keeps the notes it already held.
            for (int i = 0; i < count; i++)
            {
                EventNote e = new EventNote();
                e.ReadData(r);
                this.EventsNotes.Add(e);
            }
            
        }
    }
}
