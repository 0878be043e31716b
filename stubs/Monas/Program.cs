// Stand-in for the Monas monitoring system, which can't be had here. It listens where the
// provider connects (127.0.0.1:30004, or the port given as the first argument), prints every
// line a connected host sends, and passes each line typed on standard input to the connected
// hosts, so that "2;." (settings changed) can be sent. The driver count ("3;N.") is the Monas
// licence for navigators: this stand-in never sends one and refuses any such line typed into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Monas
{
    public static class Program
    {
        static readonly List<Socket> Hosts = new List<Socket>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 30004;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);

            Thread acceptor = new Thread(() =>
            {
                while (true)
                {
                    Socket host = listener.AcceptSocket();
                    Console.WriteLine("connected " + host.RemoteEndPoint);
                    lock (Hosts)
                        Hosts.Add(host);
                    Thread reader = new Thread(() => Read(host));
                    reader.IsBackground = true;
                    reader.Start();
                }
            });
            acceptor.IsBackground = true;
            acceptor.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().StartsWith("3;"))
                {
                    Console.WriteLine("refused: the driver count is the Monas licence");
                    continue;
                }
                byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
                lock (Hosts)
                {
                    foreach (Socket host in Hosts)
                    {
                        try
                        {
                            host.Send(data);
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
                Console.WriteLine("sent " + line);
            }
            listener.Stop();
        }

        static void Read(Socket host)
        {
            try
            {
                using (StreamReader reader = new StreamReader(new NetworkStream(host, true), Encoding.ASCII))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        Console.WriteLine(line);
                }
            }
            catch (IOException)
            {
            }
            lock (Hosts)
                Hosts.Remove(host);
            Console.WriteLine("disconnected");
        }
    }
}
