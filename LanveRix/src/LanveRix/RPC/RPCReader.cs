using System.IO;
using System.Text;

namespace LanveRix.RPC
{
    /// <summary>
    /// Reads what RPCWriter wrote.
    /// </summary>
    public class RPCReader : BinaryReader
    {
        public RPCReader(Stream input)
            : base(input, Encoding.UTF8)
        {
        }
    }
}
