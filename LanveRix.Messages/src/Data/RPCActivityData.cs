/*
 * Carries a table of colours keyed by crew activity: a count, then for each entry an activity byte
 * followed by that colour's own data. ReadData must read the fields in the same order that
 * WriteData writes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanveRix.RPC;
using LanveRix.Data;

namespace LanveRix.Messages.Data
{
    [RPCID(107)]
    public class RPCActivityData : RPCMessage
    {
        public readonly IDictionary<CrewActivity, Colour> Colours;
        
        public RPCActivityData()
        {
            this.Colours = new Dictionary<CrewActivity, Colour>();
        }
        
        public RPCActivityData(IDictionary<CrewActivity, Colour> colours)
        {
            // Keeps the caller's dictionary itself, so any change the caller makes to it before
            // WriteData shows up in what is sent.
            this.Colours = colours;
        }
        
        public override void WriteData(RPCWriter w)
        {
            w.Write(this.Colours.Count);
            foreach (var pair in this.Colours)
            {
                w.Write((byte)pair.Key);
                pair.Value.WriteData(w);
            }
        }

        public override void ReadData(RPCReader r)
        {
            for (int count = r.ReadInt32(), i = 0; i < count; i++)
            {
                var activity = (CrewActivity)r.ReadByte();
                var colour = new Colour();
                colour.ReadData(r);
                // Assigning through the indexer means a repeated activity in the stream keeps its
                // last colour instead of throwing.
                this.Colours[activity] = colour;
            }
        }
    }
}
