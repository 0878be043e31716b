/*
 * Holds the per-socket state for one client: the socket, a receive buffer and cache stream,
 * activity timestamps, and the login, session and active job data that the host logic fills in and
 * reads.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;

using LanveRix.Data;

namespace LanveRix.Host
{
	public class Connection : IDisposable
	{
		public readonly object Sync;
		public readonly DateTime Created;
		
		public readonly Socket Remote;
		public readonly byte[] Buffer;
		public readonly MemoryStream Cache;
		
		public DateTime LastReceived;
		public DateTime LastMessage;
		public DateTime LastActivity;
		
		public string Login;
		public string Session;
        public Entity ActiveEntity;
		public LanveRix.Data.State ActiveState;
		public List<Person> ActivePersons;
		public List<Picture> ActiveImages;
		public CrewActivity ActiveActivity;
		public Crew ActiveCrew;

        public Location LastLocation;
        public DateTime LastRoute;
		
		/// <summary>
		/// LastMessage is not set here, so it keeps default(DateTime) until it is assigned
		/// elsewhere.
		/// </summary>
		public Connection(Socket socket)
		{
			Sync = new object();
			
			Remote = socket;
			Buffer = new byte[4096];
			Cache = new MemoryStream();
			
			Created = DateTime.Now;
			LastReceived = DateTime.Now;
			LastActivity = DateTime.Now;
            LastRoute = DateTime.Now;
            LastLocation = Location.Empty;
		}
		
		public void Dispose()
		{
			// Shutdown throws if the socket is already disconnected or disposed. Those exceptions
			// are swallowed so that Close and the Cache cleanup still run.
			try
			{
				Remote.Shutdown(SocketShutdown.Both);
			}
			catch(SocketException) { }
			catch(ObjectDisposedException) { }
			Remote.Close();
			Remote.Dispose();
			
			Cache.Close();
			Cache.Dispose();
		}
		
		public bool IsConnected
		{
			get
			{
				return Remote.Connected;
			}
		}
		
		public string GetRemoteIP()
		{
			return ((System.Net.IPEndPoint)Remote.RemoteEndPoint).Address.ToString();
		}
		
		public int GetRemotePort()
		{
			return 0;
		}
		
		public override string ToString()
		{
			// Login and Session are shown only when both are non-empty, as a successful login
			// leaves them.
			if(!string.IsNullOrEmpty(Login) && !string.IsNullOrEmpty(Session))
				return string.Format("Socket = {0}, Login = {1}, Session = {2}", Remote.ToString(), Login, Session);
			else
				return string.Format("Socket = {0}", Remote.ToString());
		}
	}
}
