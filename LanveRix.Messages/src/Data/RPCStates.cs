/*
 * Sends a list of states as a count followed by each state's serialized data, and builds one State
 * per entry on read.
 */
using System;
using System.Collections.Generic;
using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(102)]
    public sealed class RPCStates : RPCMessage
    {
        public readonly List<State> States;

        public RPCStates()
        {
            this.States = new List<State>();
        }

        public RPCStates(IEnumerable<State> enumerator)
        {
            // Copies the sequence into a new list, so the message holds its own snapshot.
            this.States = new List<State>(enumerator);
        }

        public sealed override void WriteData(RPCWriter w)
        {
            w.Write(this.States.Count);
            

            for (int i = 0; i < this.States.Count;i++ )
            {
                this.States[i].WriteData(w);
            }
        }

        public sealed override void ReadData(RPCReader r)
        {
            // Entries are appended to States, so a message read twice holds both sets.
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                State e = new State();
                e.ReadData(r);
                this.States.Add(e);
            }
            
        }
    }
}
