using System;
using System.Net.Sockets;
using System.Threading;

namespace LanveRix.RPC
{
    /// <summary>
    /// A listening socket that accepts clients and reads their frames in the background. Each
    /// client gets GotClient, then GotMessage for every frame, and LostClient once when its
    /// connection ends or breaks.
    /// </summary>
    public class RPCSocket : Socket
    {
        private const int Backlog = 100;

        public event Action<Socket> GotClient;
        public event Action<Socket, RPCMessage> GotMessage;
        public event Action<Socket> LostClient;

        public RPCSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : base(addressFamily, socketType, protocolType)
        {
        }

        public void Listen()
        {
            base.Listen(Backlog);
            Thread acceptor = new Thread(AcceptWorker);
            acceptor.Name = "RPCSocket_Acceptor";
            acceptor.IsBackground = true;
            acceptor.Start();
        }

        private void AcceptWorker()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = Accept();
                }
                catch (SocketException)
                {
                    // A client that left before it was accepted fails only this accept; a closed
                    // socket ends the loop with ObjectDisposedException on the next one.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                // The reader waits for frames as long as the client stays connected; sends keep
                // the listener's timeout.
                client.ReceiveTimeout = 0;
                client.SendTimeout = SendTimeout;

                Thread reader = new Thread(() => ReadWorker(client));
                reader.Name = "RPCSocket_Reader";
                reader.IsBackground = true;
                reader.Start();
            }
        }

        private void ReadWorker(Socket client)
        {
            try
            {
                if (GotClient != null)
                    GotClient(client);

                using (NetworkStream stream = new NetworkStream(client, false))
                {
                    while (true)
                    {
                        RPCMessage message = RPCManager.Receive(stream);
                        if (message != null && GotMessage != null)
                            GotMessage(client, message);
                    }
                }
            }
            catch (Exception)
            {
                // The end of the stream, a broken or closed socket, or a frame that cannot be
                // read all end this client.
            }

            if (LostClient != null)
                LostClient(client);
        }
    }
}
