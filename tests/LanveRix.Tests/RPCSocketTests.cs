/*
 * Checks that RPCSocket rebuilds whole messages from a TCP stream however the bytes are cut.
 * Frames are made with RPCManager.Send into memory and written to a loopback listener, first
 * joined, then split, then single. Each message raised by GotMessage is framed again and compared
 * byte for byte with what was sent. Closing the client must raise LostClient exactly once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LanveRix.Data;
using LanveRix.Messages;
using LanveRix.Messages.Data;
using LanveRix.RPC;
using Xunit;

namespace LanveRix.Tests
{
    public class RPCSocketTests
    {
        /// <summary>
        /// Serialises one message the way the wire does. The bytes serve both as socket input and
        /// as the equality check, so messages are compared by their frames.
        /// </summary>
        static byte[] Frame(RPCMessage message)
        {
            using (MemoryStream s = new MemoryStream())
            {
                RPCManager.Send(s, message);
                return s.ToArray();
            }
        }

        [Fact]
        public void FramesArriveWholeWhenJoinedOrSplit()
        {
            // Reflect runs over the assembly holding the message types before any frame arrives.
            RPCManager.Reflect(typeof(RPCPing).Assembly);
            // The events fire on socket threads; blocking collections hand their results to the
            // test thread with a timeout.
            BlockingCollection<RPCMessage> got = new BlockingCollection<RPCMessage>();
            BlockingCollection<Socket> lost = new BlockingCollection<Socket>();

            using (RPCSocket listener = new RPCSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.GotMessage += (s, m) => got.Add(m);
                listener.LostClient += s => lost.Add(s);
                // Port 0 lets the system pick a free port, and LocalEndPoint then gives the real
                // one to connect to.
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen();

                Entity entity = new Entity(7, "1-2-3-0", "Fire", "Shop", "Main 1", "Riga", new Location(56.9, 24.1), "back door");
                entity.Times[CrewActivity.MovingToObject] = TimeSpan.FromMinutes(10);
                RPCMessage[] sent =
                {
                    new RPCLogin("driver;secret", "session-1"),
                    new RPCGPS(new Location(56.95, 24.11) { Quality = SignalQuality.GSM_GPS, Speed = 12.5f }),
                    new RPCEntity(entity),
                    new RPCStates(new[] { new State(1, "Idle", TimeSpan.Zero, new Colour(0, 255, 0)) }),
                };

                using (TcpClient client = new TcpClient())
                {
                    client.Connect((IPEndPoint)listener.LocalEndPoint);
                    // Connection is given the client's own socket, whose remote end is the
                    // loopback listener.
                    Assert.Equal("127.0.0.1", new LanveRix.Host.Connection(client.Client).GetRemoteIP());
                    NetworkStream stream = client.GetStream();

                    // Two frames go in one write, so the reader must split them.
                    byte[] two = Frame(sent[0]).Concat(Frame(sent[1])).ToArray();
                    stream.Write(two, 0, two.Length);

                    byte[] split = Frame(sent[2]);
                    // The first 5 bytes go alone, and the 200 ms pause lets them arrive as their
                    // own read. The reader must then keep a partial frame and wait for the rest.
                    stream.Write(split, 0, 5);
                    stream.Flush();
                    System.Threading.Thread.Sleep(200);
                    stream.Write(split, 5, split.Length - 5);

                    byte[] last = Frame(sent[3]);
                    stream.Write(last, 0, last.Length);

                    foreach (RPCMessage expected in sent)
                    {
                        RPCMessage actual;
                        // Messages must come in the order they were sent; the 5000 ms limit guards
                        // against a hang.
                        Assert.True(got.TryTake(out actual, 5000));
                        Assert.IsType(expected.GetType(), actual);
                        Assert.Equal(Frame(expected), Frame(actual));
                    }
                }

                Socket gone;
                // Disposing the TcpClient must raise LostClient once. The second, shorter wait
                // checks that it is not raised twice.
                Assert.True(lost.TryTake(out gone, 5000));
                Assert.False(lost.TryTake(out gone, 500));
            }
        }
    }
}
