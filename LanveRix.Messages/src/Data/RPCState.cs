/*
 * Carries one optional State with the time it was activated: first the activation ticks, then a
 * presence flag, then the state's own data when it is present.
 */
using System;
using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(101)]
    public sealed class RPCState : RPCMessage
    {
        public State State;
        public TimeSpan Activated;

        /// <summary>
        /// The default constructor chains down to a null State and a zero activation time.
        /// </summary>
        public RPCState() : this(null) { }
        public RPCState(State state) : this(state, TimeSpan.Zero) { }
        public RPCState(State state,TimeSpan span)
        {
            State = state;
            Activated = span;
        }
        public sealed override void WriteData(RPCWriter w)
        {
            
            w.Write(this.Activated.Ticks);
            bool hasState = this.State != null;
            w.Write(hasState);
            if (hasState)
            {
                State.WriteData(w);
            }
        }

        public sealed override void ReadData(RPCReader r)
        {
            // Activated must be read before the flag because WriteData writes it first, even when
            // no state follows.
            this.Activated = TimeSpan.FromTicks(r.ReadInt64());
            bool b = r.ReadBoolean();
            if (b)
            {
                State = new State();
                State.ReadData(r);
            }
        }
    }
}
