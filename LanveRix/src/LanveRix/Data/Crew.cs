using LanveRix.RPC;

namespace LanveRix.Data
{
    /// <summary>
    /// A device's crew. Nothing in the program gives it members yet, so it carries no data.
    /// </summary>
    public class Crew
    {
        public Crew()
        {
        }

        public void WriteData(RPCWriter w)
        {
        }

        public void ReadData(RPCReader r)
        {
        }
    }
}
