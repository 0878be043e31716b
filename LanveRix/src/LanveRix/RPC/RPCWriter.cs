using System.IO;
using System.Text;

namespace LanveRix.RPC
{
    /// <summary>
    /// Writes message data little-endian, strings as UTF-8 with a 7-bit encoded length.
    /// </summary>
    public class RPCWriter : BinaryWriter
    {
        public RPCWriter(Stream output)
            : base(output, Encoding.UTF8)
        {
        }
    }
}
