using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;

namespace LanveRix.External.MonasNet
{
	/// <summary>
	/// Handles all communication with the Java client.
	/// This class takes care of connection monitoring and reconnection.
	/// 
	/// Please call Dispose when you are finished.
	/// <remarks>
	/// This means that you can dispose of the connection at an event and it will
	/// still reconnect. In some instances you may want to call Disconnect instead(which will cancel
	/// any reconnect threads).
	/// </remarks>
	/// </summary>
	public class MonasConnection : IDisposable
	{
		#region Constructor

		/// <summary>
		/// Creates a new Monas Connection (Attributes can be avoided if Connect is not used) 
		/// </summary>
		public MonasConnection()
		{
			FBuffer = new byte[4096];
			FCache = new StringBuilder();
			FActive = false;
			FConnection = null;

			FReconnect = true;
			FPinging = true;
			FReconnectThread = null;

			FPingerActive = true;
			FSendOnConnect = "";

			FPinger = new Thread(PingerWorker);
			FPinger.Name = "MonasConnection_Pinger";

			FPinger.Start();
		}

		/// <summary>
		/// Creates a new Monas Connection
		/// </summary>
		/// <param name="ASendOnConnect">Message sent right after connecting</param>
		public MonasConnection(string ASendOnConnect)
		{
			FBuffer = new byte[4096];
			FCache = new StringBuilder();
			FActive = false;
			FConnection = null;

			FReconnect = true;
			FPinging = true;
			FReconnectThread = null;

			FPingerActive = true;
			FSendOnConnect = ASendOnConnect;

			FPinger = new Thread(PingerWorker);
			FPinger.Name = "MonasConnection_Pinger";

			FPinger.Start();
		}

		/// <summary>
		/// Creates a new Monas Connection
		/// </summary>
		/// <param name="AIP">IP Address of Monas</param>
		/// <param name="APort">Port Number of Monas Network Server</param>
		public MonasConnection(string AIP, UInt16 APort)
		{
			FBuffer = new byte[4096];
			FCache = new StringBuilder();

			FActive = false;
			FIP = AIP;
			FPort = APort;
			FConnection = null;

			FPinging = true;
			FReconnect = true;
			FPingerActive = true;
			FReconnectThread = null;
			FSendOnConnect = "";

			FPinger = new Thread(PingerWorker);
			FPinger.Name = "MonasConnection_Pinger";

			FPinger.Start();
		}

		/// <summary>
		/// Creates a new Monas Connection
		/// </summary>
		/// <param name="AIP">IP Address of Monas</param>
		/// <param name="APort">Port Number of Monas Network Server</param>
		public MonasConnection(string AIP, UInt16 APort, string ASendOnConnect)
		{
			FBuffer = new byte[4096];
			FCache = new StringBuilder();

			FActive = false;
			FIP = AIP;
			FPort = APort;
			FConnection = null;

			FPinging = true;
			FReconnect = true;
			FPingerActive = true;
			FReconnectThread = null;
			FSendOnConnect = ASendOnConnect;

			FPinger = new Thread(PingerWorker);
			FPinger.Name = "MonasConnection_Pinger";

			FPinger.Start();
		}

		#endregion

		#region Properties

		private bool Active
		{
			get { lock (FCS) return FActive; }
			set { lock (FCS) FActive = value; }
		}

		public bool PerformPinging
		{
			get { return FPinging; }
			set { lock (FCS) FPinging = value; }
		}
		#endregion

		#region Methods

		public bool Connect(string AIP, UInt16 APort)
		{
			bool Result;

			lock (FCS)
			{
				FIP = AIP;
				FPort = APort;
				// FActive must be set before calling Connect(), because Connect() returns false
				// straight away while the link is inactive.
				FActive = true;
			}

			// Runs outside the lock. If this first attempt fails, the background reconnect loop
			// takes over.
			Result = Connect();
			if (!Result)
				Reconnect();
			
			return Result;
		}

		/// <summary>
		/// Opens a connection to the Java client.
		/// </summary>	
		public bool Connect()
		{
			bool LConnected;
			lock (FCS)
			{
				// Disconnect and Stop clear FActive, so pending reconnect threads stop here
				// without opening a socket.
				if (!FActive) return false;

				if (FConnection == null)
				{
					FConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

					FConnection.SendTimeout = 3000;
					FConnection.ReceiveTimeout = 3000;
				}

				try
				{
					// Spaces are stripped from the address before connecting.
					FConnection.Connect(FIP.Replace(" ", ""), FPort);
					
					if (!string.IsNullOrEmpty(FSendOnConnect)) 
						Send(FSendOnConnect);
					Thread.Sleep(500);

					// A message cut short by an earlier link is not continued on this one.
					FCache.Clear();
					FConnection.BeginReceive(FBuffer, 0, FBuffer.Length, SocketFlags.None,
						OnReceived, FConnection);
					// Type id 3 is the same id that HandleMessages reads as a driver count
					// message.
					Send("3;.");

				}
				catch (Exception)
				{
					// I really don't consider it worth catching it. We'll pass the
					// result to the delegate(or return it with the method if not using
					// delegates instead.
				}

				// A failed send may already have torn the socket down.
				LConnected = FConnection != null && FConnection.Connected;
			}

			// Runs after the lock is released. Both events fire only when the connect succeeded,
			// not after a swallowed failure.
			if (OnConnected != null && LConnected) 
				OnConnected();
			if (OnConnectionStateChanged != null && LConnected) 
				OnConnectionStateChanged(LConnected);

			return LConnected;
		}

		private void OnReceived(IAsyncResult result)
		{
			// FConnection is null once a disconnect has already torn the socket down.
			if (FConnection == null)
			{
				Disconnected();
				return;
			}

			try
			{
				int RecCount = FConnection.EndReceive(result);

				// A zero-byte read means the peer closed the connection.
				if (RecCount > 0)
				{
					// Each read holds up to 4096 bytes and is decoded as ASCII.
					FCache.Append(Encoding.ASCII.GetString(FBuffer, 0, RecCount));

					HandleMessages();
				}
				else
				{
					Disconnected();
					return;
				}

				if (FConnection.Connected)
					FConnection.BeginReceive(FBuffer, 0, FBuffer.Length, SocketFlags.None,
						OnReceived, FConnection);
				else
					Disconnected();

			}
			catch (SocketException)
			{
				Disconnected();
			}
			catch (ObjectDisposedException)
			{
				Disconnected();
			}
		}

		/// <summary>
		/// This checks the message cache to see if there is any data we want to work with.
		/// </summary>
		private void HandleMessages()
		{
			string LCache = FCache.ToString();
			// Each message ends with '.', and its fields are separated by ';'. For example,
			// "0;.3;5." splits into "0;", "3;5" and a trailing "", the start of the next message.
			string[] LMessages = LCache.Split('.');

			for (int I = 0; I < LMessages.Length - 1; ++I)
			{
				if (string.IsNullOrWhiteSpace(LMessages[I])) continue;

				string[] LEntry = LMessages[I].Split(';');
				if (LEntry.Length == 0) continue;

				if (LEntry[0].Equals("0"))
				{
					// Ok.  Ignore

				}
				else if (LEntry[0].Equals("2"))
				{
					// we need to do a reload of the settings.
					if (OnSettingsUpdated != null) OnSettingsUpdated();

				}
				else if (LEntry[0].Equals("3") && LEntry.Length >= 2)
				{
					//Type id;Driver Count.
					//LEntry[1] is the driver count.
					int LCount = 0;
					// A count that is not numeric skips only this message.
					if (!int.TryParse(LEntry[1], out LCount)) continue;

					// OnFeaturesUpdated fires only when the count actually changes, so repeated
					// identical counts raise nothing.
					if (Globals.DriverCount != LCount)
					{
						Globals.DriverCount = LCount;
						if (OnFeaturesUpdated != null) OnFeaturesUpdated();

					}
				}
			}

			// Text after the last '.' is the start of a message still arriving, so it stays.
			FCache.Clear();
			FCache.Append(LMessages[LMessages.Length - 1].TrimStart());
		}

		/// <summary>
		/// Disconnects from the client.
		/// This will cancel any connection attempts(whether automatic or disconnect).
		/// </summary>
		public void Disconnect()
		{
			lock (FCS)
			{
				try
				{

					// FActive is cleared first so that Reconnect() no longer starts new threads.
					FActive = false;
					if (FReconnectThread != null && FReconnectThread.IsAlive)
					{
						try
						{
							FReconnectThread.Abort();
						}
						catch
						{ }
					}

					if (FConnection != null)
					{
						FConnection.Shutdown(SocketShutdown.Both);
						FConnection.Close();
						FConnection.Dispose();
						FConnection = null;
					}
				}
				catch
				{
					if (FConnection != null) FConnection.Close();
					FConnection = null;
				}
			}

			// Handlers run on the calling thread after the lock is released.
			if (OnDisconnected != null) OnDisconnected();
			if (OnConnectionStateChanged != null) OnConnectionStateChanged(false);
		}

		/// <summary>
		/// This method should normally be initiated by the monitorthread or listenthread.
		/// </summary>
		private void Disconnected()
		{
			// we should have something already set
			lock (FCS)
			{
				try
				{
					FConnection.Shutdown(SocketShutdown.Both);
					FConnection.Disconnect(true);
					FConnection.Close();
					FConnection.Dispose();

					FConnection = null;
				}
				catch
				{
					if (FConnection != null) FConnection.Close();
					FConnection = null;
				}
			}

			// Pass the disappointing news...
			if (OnDisconnected != null) OnDisconnected();
			// Reconnect() only starts a thread while both FReconnect and FActive are true, so an
			// explicit Disconnect ends the cycle.
			if (OnConnectionStateChanged != null) OnConnectionStateChanged(false);

			// Try to reconnect if that property is set.
			// I highly recommend it
			Reconnect();
		}

		/// <summary>
		/// Starts the reconnect thread.
		/// </summary>
		private void Reconnect()
		{
			lock (FCS)
			{
				if (FReconnect && FActive)
				{
					FReconnectThread = new Thread(() =>
					{
						// Waits one second between attempts. Each failed attempt starts a new
						// thread through Reconnect(), and this repeats until a connect succeeds or
						// the link is made inactive.
						Thread.Sleep(1000);
						if (!Connect())
							Reconnect();
					});

					FReconnectThread.Name = string.Format("[MMS] ReconnectThread_{0}", DateTime.Now.ToString().Replace(' ', '_'));
					FReconnectThread.Start();
				}
			}
		}

		/// <summary>
		/// Closes the connection
		/// </summary>
		public void Dispose()
		{
			Disconnect();
			// The pinger thread otherwise loops until Stop() clears FPingerActive.
			FPinger.Abort();
		}
		#endregion

		#region Properties
		/// <summary>
		/// Whether we are connected to the monas client
		/// </summary>
		public bool Connected
		{
			get
			{
				lock (FCS)
					if (FConnection != null)
						return FConnection.Connected;

				return false;
			}
		}


		#endregion

		#region Connection

		public void Send(string AMessage)
		{
			lock (FCS)
			{
				// With no socket the call does nothing, so the pinger may keep calling Send while
				// disconnected.
				if (FConnection == null) return;

				if (FConnection.Connected)
				{
					try
					{
						// Every message is sent with a trailing CRLF. Characters outside ASCII are
						// replaced during encoding.
						FConnection.Send(Encoding.ASCII.GetBytes(AMessage + "\r\n"), SocketFlags.None);
					}
					catch
					{
						// A failed send tears the socket down and may start reconnecting.
						Disconnected();
					}
				}
			}
		}

		#endregion

		#region Threads

		private void PingerWorker()
		{
			bool LPinging;

			while (FPingerActive)
			{
				LPinging = false;
				// The flag is copied under the lock so that Send runs without holding a stale
				// read.
				lock (FCS) LPinging = FPinging;

				if (LPinging)
					Send("0;.");

				// One ping per second, for example "0;.", whenever pinging is on and a socket is
				// connected.
				Thread.Sleep(1000);
			}
		}

		#endregion

		#region Stop
		public void Stop()
		{
			lock (FCS)
			{
				FActive = false;
				// Stop does not close the socket. The pinger thread ends after its current sleep
				// of at most one second.
				FPingerActive = false;
			}
		}
		#endregion

		#region Events
		/// <summary>
		/// Fires when the connection fails; reconnection is attempted when this is invoked.
		/// This allows you to show it to the user. Should you let them press reconnect or something?
		/// Should you inform the user? This event allows you to leave the decision to the user.
		/// </summary>
		public event Action OnDisconnected;
		public event Action OnConnected;
		public event Action<bool> OnConnectionStateChanged;

		/// <summary>
		/// OnSettingsUpdated - triggered when the settings need to be reloaded.
		/// </summary>
		public event Action OnSettingsUpdated;

		/// <summary>
		/// OnFeaturesUpdated - triggered by the connection when we detect a change in features.
		/// </summary>
		public event Action OnFeaturesUpdated;
		#endregion

		#region Private Variables
		private Socket FConnection;
		private string FIP;
		private ushort FPort;
		private bool FReconnect;
		private bool FPinging;
		private Thread FPinger;
		private bool FActive;
		private Thread FReconnectThread;
		private bool FPingerActive;
		private byte[] FBuffer;
		private StringBuilder FCache;
		private string FSendOnConnect;

		#endregion

		/// <summary>
		/// Created in the field initializer, so it exists before any constructor body runs and
		/// starts the pinger thread, which locks on it.
		/// </summary>
		private Object FCS = new Object();
	}
}
