/*
 * Lists pictures by ID, each with an optional name: a count, then for every ID the ID itself, a
 * has-name flag and, when the flag is set, the name. The enumerating constructor fills IDs and
 * Names from Picture objects, and ReadData rebuilds both from the stream.
 */
using System;
using System.Collections.Generic;
using LanveRix.Data;
using LanveRix.RPC;
using System.Linq;
namespace LanveRix.Messages.Data
{
    [RPCID(201)]
    public sealed class RPCEntityImages : RPCMessage
    {
        public int Count;
        public readonly List<int> IDs;
        public readonly Dictionary<int, String> Names;
        public RPCEntityImages() : base() {
            this.IDs = new List<int>();
            this.Names = new Dictionary<int, string>();
        }
        public RPCEntityImages(IEnumerable<Picture> enumerator)
            : this() 
        {
            // Count is taken from the sequence itself, so the sequence is enumerated twice. A
            // repeated ID is added to IDs twice, but Names keeps only its last name.
            this.Count = enumerator.Count();
            foreach (Picture p in enumerator)
            {
                this.IDs.Add(p.ID);
                this.Names[p.ID] = p.Name;
            }
        }
        public sealed override void WriteData(RPCWriter w)
        {
            w.Write(this.Count);
            foreach (int i in this.IDs)
            {
                w.Write(i);
                // Null and empty names are both sent as having no name, so either one arrives on
                // the other side as an empty string.
                bool hasname = !string.IsNullOrEmpty(this.Names[i]);
                w.Write(hasname);
                if(hasname)
                    w.Write(this.Names[i]);
            }
        }

        public sealed override void ReadData(RPCReader r)
        {
            this.Count = r.ReadInt32();
            for (int i = 0; i < this.Count; i++)
            {
                int id = r.ReadInt32();
                bool hasname = r.ReadBoolean();
                string name = "";
                if (hasname)
                    name = r.ReadString();
                this.IDs.Add(id);
                this.Names[id] = name;
            }
        }
    }
}
