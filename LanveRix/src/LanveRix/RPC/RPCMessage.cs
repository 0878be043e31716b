namespace LanveRix.RPC
{
    /// <summary>
    /// Base of every message on the wire. A message writes and reads only its own data; the frame
    /// around it (RPC id and length) is written by RPCManager.
    /// </summary>
    public abstract class RPCMessage
    {
        protected RPCMessage()
        {
        }

        public abstract void WriteData(RPCWriter w);

        public abstract void ReadData(RPCReader r);
    }
}
