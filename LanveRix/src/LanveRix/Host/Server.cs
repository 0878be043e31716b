/*
 * Runs a TCP listener over an RPCSocket and tracks each accepted socket as a Connection in a
 * socket-keyed dictionary and a list, with both guarded by Sync. Socket events go through the
 * private OnGotClient, OnLostClient and OnGotMessage handlers, which resolve the raw Socket to its
 * Connection and then raise the public events. A background checker thread is started and
 * immediately suspended. Once EnablePinging resumes it, the thread pings every connection in
 * rounds and drops the first one that fails in each round. Start binds and listens after
 * construction, and Stop, Dispose and DisconnectSync tear connections down.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;
using LanveRix.RPC;
using LanveRix.Messages;

namespace LanveRix.Host
{
  public class Server : IDisposable
  {
    public const int ReceiveTimeout = 5000;
    public const int SendTimeout = 5000;

    public readonly object Sync = new object();

    private readonly RPCSocket socket;

    private readonly Thread checker;

    readonly List<Connection> connections = new List<Connection>();
    /// <summary>
    /// OnLostClient sets a session's entry to null, keeping the key, once no connected connection
    /// still carries that session string.
    /// </summary>
    readonly Dictionary<string, Connection> sessions = new Dictionary<string, Connection>();

    /// <summary>
    /// Resolves the raw Socket passed by RPCSocket events back to its Connection; events for
    /// sockets not in this map are ignored.
    /// </summary>
    readonly Dictionary<Socket, Connection> clients = new Dictionary<Socket, Connection>();

    public Server()
    {
      socket = new RPCSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      socket.ExclusiveAddressUse = true;
      socket.ReceiveTimeout = ReceiveTimeout;
      socket.SendTimeout = SendTimeout;

      socket.GotClient += OnGotClient;
      socket.LostClient += OnLostClient;
      socket.GotMessage += OnGotMessage;

      checker = new Thread(Check);
      checker.Name = "Connection Checker";
      checker.IsBackground = true;
      checker.Priority = ThreadPriority.Lowest;
      checker.Start();
      // The thread stays suspended until EnablePinging resumes it, and DisablePinging suspends it
      // again.
      checker.Suspend();

      RPCManager.Reflect(typeof(RPCPing).Assembly);
    }

    void Check()
    {
      try
      {
        while (true)
        {
          // After the loop this is non-null only if a send failed or found the connection
          // disconnected, because each healthy pass resets it. At most one connection is dropped
          // per round.
          Connection problematic = null;
          lock (Sync)
          {
            byte[] data = null;
            // The ping is serialized once per round, and the same bytes are sent to every
            // connection.
            using (MemoryStream s = new MemoryStream())
            {
              RPCPing ping = new RPCPing();
              RPCManager.Send(s, ping);
              data = s.ToArray();
            }

            for (int i = 0; i < connections.Count; i++)
            {
              problematic = connections[i];
              try
              {
                problematic.Remote.Send(data, 0, data.Length, SocketFlags.None);
                if (!problematic.IsConnected)
                  break;
              }
              catch (SocketException)
              {
                break;
              }
              catch (ObjectDisposedException)
              {
                break;
              }
              problematic = null;
            }
          }

          if (problematic != null)
          {
            this.OnLostClient(problematic);
          }
          // With three dead connections, one is dropped per 3-second round, so clearing all of
          // them takes about 9 seconds.
          Thread.Sleep(3000);
        }
      }
      catch (ThreadAbortException)
      {
      }
    }

    void OnGotClient(Socket socket)
    {
      Connection con = new Connection(socket);
      lock (Sync)
      {
        clients[socket] = con;
      }
      this.OnGotClient(con);
    }
    void OnGotClient(Connection con)
    {
      lock (Sync)
      {
        connections.Add(con);
      }

      if (GotClient != null)
        GotClient(con);
    }

    void OnLostClient(Socket socket)
    {
      Connection con = null;
      lock (Sync)
      {
        // An unknown socket means the connection was already removed, so a repeated lost
        // notification does nothing.
        if (!clients.TryGetValue(socket, out con))
          return;

        clients.Remove(socket);
      }

      this.OnLostClient(con);
    }
    void OnLostClient(Connection con)
    {
      bool success = false;
      bool clear = false;
      lock (Sync)
      {
        success = connections.Remove(con);
        clear = false;
        // The lost connection has already been removed, so it is not counted here; clear becomes
        // true only if another connected connection has the same Session.
        for (int i = 0; i < connections.Count; i++)
        {
          if (connections[i].Session == con.Session && connections[i].IsConnected)
            clear = true;
        }

        // For example, if two connections share session "a", losing one while the other is
        // connected leaves sessions["a"] unchanged, but losing the last one sets it to null.
        if (!clear && !String.IsNullOrEmpty(con.Session))
          sessions[con.Session] = null;
      }

      // Only the call that actually removed the connection closes the socket and raises
      // LostClient. This means failures reported by Send, Check and RPCSocket together raise
      // LostClient once.
      if (success)
      {
        lock (Sync)
        {
          clients.Remove(con.Remote);
        }
        try
        {
          con.Remote.Close();
        }
        catch { }
        if (LostClient != null)
          LostClient(con);
      }
    }

    void OnGotMessage(Socket socket, RPCMessage msg)
    {
      Connection con = null;
      lock (Sync)
      {
        if (!clients.TryGetValue(socket, out con))
          return;
      }

      this.OnGotMessage(con, msg);
    }
    void OnGotMessage(Connection con, RPCMessage msg)
    {
      // With no subscriber, LastMessage is left unchanged.
      if (GotMessage == null)
        return;

      con.LastMessage = DateTime.Now;
      GotMessage(con, msg);
    }

    public IList<Connection> Connections
    {
      // Returns the internal list itself, which other threads modify under Sync.
      get { return this.connections; }
    }

    public IDictionary<string, Connection> Sessions
    {
      get { return this.sessions; }
    }

    public event Action<Connection> GotClient;
    public event Action<Connection> LostClient;
    public event Action<Connection, RPCMessage> GotMessage;

    /// <summary>
    /// Start Listening one Port
    /// </summary>
    /// <param name="port">ListenPort</param>
    public void Start(int port)
    {
      socket.Bind(new IPEndPoint(IPAddress.Any, port));

      socket.Listen();
    }

    public void Stop()
    {
      lock (Sync)
      {
        socket.Close();
      }
    }

    public void EnablePinging()
    {
      checker.Resume();
    }
    public void DisablePinging()
    {
      checker.Suspend();
    }

    public void Dispose()
    {
      lock (Sync)
      {
        socket.Close();
        socket.Dispose();

        // Each OnLostClient call removes connections[0], so the loop ends when the list is empty.
        while (connections.Count > 0)
        {
          Connection cur = connections[0];
          this.OnLostClient(cur);
          cur.Dispose();
        }


        try
        {
          checker.Abort();
        }
        catch (ThreadStateException) { }
      }
    }

    /// <summary>
    /// Returns false on a null argument, a partial send or a socket error, and a socket error also
    /// drops the connection. Only the send holds the per-connection lock, so bytes from concurrent
    /// sends to one connection do not interleave.
    /// </summary>
    public bool Send(Connection c, RPCMessage msg)
    {
      if (msg == null)
        return false;

      if (c == null)
        return false;

      byte[] data = null;
      using (MemoryStream s = new MemoryStream())
      {
        RPCManager.Send(s, msg);
        data = s.ToArray();
      }

      try
      {
        lock (c.Sync)
        {
          if (c.Remote.Send(data, 0, data.Length, SocketFlags.None) == data.Length)
            return true;
        }
      }
      catch (SocketException)
      {
        OnLostClient(c);
      }
      catch (ObjectDisposedException)
      {
        OnLostClient(c);
      }
      return false;
    }




    public void DisconnectSync(Connection usr)
    {
      lock (Sync)
      {
        // The socket is shut down and disconnected first, and OnLostClient then closes it and
        // raises LostClient.
        usr.Remote.Shutdown(SocketShutdown.Both);
        usr.Remote.Disconnect(false);

        this.OnLostClient(usr);
      }
    }
  }
}
