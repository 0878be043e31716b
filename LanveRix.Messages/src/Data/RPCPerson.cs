/*
 * Sends a list of persons as a count followed by each person's serialized data. ReadData creates
 * one Person per counted entry and appends it to Persons.
 */
using System;
using System.Collections.Generic;
using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(106)]
    public class RPCPerson : RPCMessage
    {
        public readonly List<Person> Persons;

        public RPCPerson()
        {
            this.Persons = new List<Person>();
        }

        public RPCPerson(IEnumerable<Person> list)
        {
            this.Persons = new List<Person>(list);
        }

        /// <summary>
        /// The params form lets callers pass persons directly; both list constructors copy their
        /// input into a new list.
        /// </summary>
        public RPCPerson(params Person[] list)
        {
            this.Persons = new List<Person>(list);
        }
        

        public override void WriteData(RPCWriter w)
        {
            w.Write(this.Persons.Count);
            for (int i = 0; i < this.Persons.Count; i++)
            {
                this.Persons[i].WriteData(w);
            }
        }

        public override void ReadData(RPCReader r)
        {
            // A count of zero reads nothing further and leaves Persons as it was.
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Person p = new Person();
                p.ReadData(r);
                this.Persons.Add(p);
            }
        }
    }
}
