/*
 * Plays a device or dispatcher in tests. It connects to a local port, and a background thread
 * reads frames into Inbox while the test thread sends messages and waits for typed ones. Expect
 * and Quiet both consume the inbox, so a message skipped by one call is gone for later ones.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using LanveRix.RPC;
using Xunit.Sdk;

namespace LanveRix.Tests
{
    /// <summary>
    /// A device or dispatcher: a socket client speaking the RPC frames.
    /// </summary>
    public sealed class RpcClient : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        readonly NetworkStream stream;
        public readonly BlockingCollection<RPCMessage> Inbox = new BlockingCollection<RPCMessage>();

        public RpcClient(int port)
        {
            tcp.Connect("127.0.0.1", port);
            stream = tcp.GetStream();
            // Reads until the stream fails and drops null results. On any exception adding is
            // completed, so pending waits end at once instead of running to their timeout.
            Thread reader = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        RPCMessage message = RPCManager.Receive(stream);
                        if (message != null)
                            Inbox.Add(message);
                    }
                }
                catch (Exception)
                {
                    Inbox.CompleteAdding();
                }
            });
            // Marked as a background thread, so an undisposed client cannot keep the test process
            // alive.
            reader.IsBackground = true;
            reader.Start();
        }

        public void Send(RPCMessage message)
        {
            // Locked so that frames sent from two threads don't interleave on the stream.
            lock (stream)
                RPCManager.Send(stream, message);
        }

        /// <summary>The next message of type T that matches, skipping others.</summary>
        public T Expect<T>(Func<T, bool> match = null, int milliseconds = 10000) where T : RPCMessage
        {
            // One deadline covers the whole wait: each TryTake gets only the time left, clamped at
            // 0. With 10000 ms and 9990 already spent, the last wait is 10 ms. Messages of other
            // types, or that fail match, are thrown away.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            RPCMessage message;
            while (Inbox.TryTake(out message, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                T found = message as T;
                if (found != null && (match == null || match(found)))
                    return found;
            }
            // Reached on timeout, or when the reader has completed the inbox.
            throw new XunitException("No " + typeof(T).Name + " arrived.");
        }

        /// <summary>True when no message of type T that matches arrives within the time.</summary>
        public bool Quiet<T>(Func<T, bool> match = null, int milliseconds = 1500) where T : RPCMessage
        {
            try
            {
                // Anything it takes, matching or not, is consumed.
                Expect(match, milliseconds);
                return false;
            }
            catch (XunitException)
            {
                return true;
            }
        }

        public void Dispose()
        {
            // Closing the socket makes the reader's Receive fail, which ends its loop through the
            // catch.
            tcp.Close();
        }
    }
}
