using System;

namespace LanveRix.RPC
{
    /// <summary>
    /// The id that identifies a message class on the wire.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class RPCIDAttribute : Attribute
    {
        public readonly int ID;

        public RPCIDAttribute(int id)
        {
            ID = id;
        }
    }
}
