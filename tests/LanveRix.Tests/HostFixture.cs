/*
 * Starts the whole system once for the test collection. It waits until both host ports can be
 * bound, launches the SQL Server and Monas stub programs under mono, and swaps the console input.
 * It then runs the host's entry point on a thread and waits until the device port accepts
 * connections. Tests reach the host through the RpcClient helpers Dispatcher, Device and Assign,
 * read the database through Scalar, and read what the Monas stub prints through MonasLines.
 * Dispose types the console line the host waits for, joins its thread and kills both stubs.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanveRix.External.MonasNet.Messages;
using LanveRix.Messages;
using LanveRix.Messages.Data;
using LanveRix.RPC.PowerMessages;
using Xunit;
using Xunit.Sdk;

namespace LanveRix.Tests
{
    /// <summary>
    /// The program as its users run it: the SQL Server and Monas stand-ins as processes, then the
    /// host's own Program.Main, which runs until a line is typed on its console.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public const int DevicePort = 22000;
        public const int DispatcherPort = 22001;
        public const string ConnectionString = "Data Source=127.0.0.1,1433;Initial Catalog=davp;User ID=navigator;Password=navigator";

        static readonly string Dir = Path.GetDirectoryName(typeof(HostFixture).Assembly.Location);
        /// <summary>
        /// A fresh temporary directory per fixture, handed to the SQL stub as its data path
        /// together with seed.sql.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "lanverix-tests-" + Guid.NewGuid().ToString("N"));
        readonly Process sql;
        Process monas;
        readonly ConsoleLine console = new ConsoleLine();
        readonly Thread host;
        /// <summary>
        /// Filled from the Monas stub's standard output, its "listening" line included. MonasExpect
        /// and MonasClear take lines from it.
        /// </summary>
        public readonly BlockingCollection<string> MonasLines = new BlockingCollection<string>();

        public HostFixture()
        {
            // Waits up to two minutes for both ports to become bindable; the result of Until is
            // not checked.
            Until(() => Bindable(DevicePort) && Bindable(DispatcherPort), 120000);
            sql = Stub("SqlServerStub.exe", "\"" + data + "\" \"" + Path.Combine(Dir, "data", "seed.sql") + "\"", null);
            monas = Stub("MonasStub.exe", "", MonasLines);
            // This comes before the host thread starts, so the host's ReadLine goes to ConsoleLine
            // and blocks until Dispose.
            Console.SetIn(console);
            // Runs the host assembly's entry point inside this process, on its own thread.
            host = new Thread(() => typeof(LanveRix.Host.Server).Assembly.EntryPoint.Invoke(null, null));
            host.Start();
            // Polls the device port every 200 ms for up to 60 seconds.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!Listening(DevicePort))
            {
                if (DateTime.Now > end)
                    throw new XunitException("The host did not start.");
                Thread.Sleep(200);
            }
        }

        static Process Stub(string exe, string arguments, BlockingCollection<string> lines)
        {
            // Runs the stub under mono with all three streams redirected. Standard input is what
            // MonasSays writes to.
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            StringBuilder errors = new StringBuilder();
            // Collects standard error so that a start-up failure can report it.
            process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            using (ManualResetEventSlim ready = new ManualResetEventSlim())
            {
                process.OutputDataReceived += (s, e) =>
                {
                    // A null Data marks the end of the stream. Every other line is checked for the
                    // readiness prefix and, when a queue is given, added to it.
                    if (e.Data == null)
                        return;
                    if (e.Data.StartsWith("listening"))
                        ready.Set();
                    if (lines != null)
                        lines.Add(e.Data);
                };
                process.BeginOutputReadLine();
                // Blocks until the stub prints its listening line, for at most 30 seconds.
                if (!ready.Wait(30000))
                    throw new XunitException(exe + " did not start: " + errors);
            }
            return process;
        }

        /// <summary>
        /// Whether the port can be bound as the host binds it (ExclusiveAddressUse): a run that
        /// just ended leaves it in TIME_WAIT for up to a minute.
        /// </summary>
        static bool Bindable(int port)
        {
            try
            {
                // ExclusiveAddressUse matches how the host binds. A SocketException from Bind
                // means the port is still held.
                using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ExclusiveAddressUse = true })
                {
                    probe.Bind(new IPEndPoint(IPAddress.Any, port));
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static bool Listening(int port)
        {
            try
            {
                using (TcpClient probe = new TcpClient())
                {
                    // A successful connect means something is listening on the port.
                    probe.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Stops the Monas stand-in and starts it again.</summary>
        public void RestartMonas()
        {
            monas.Kill();
            // Waits for the old process to exit before a new one starts. The new stub's lines go
            // to the same MonasLines queue.
            monas.WaitForExit();
            monas = Stub("MonasStub.exe", "", MonasLines);
        }

        /// <summary>Types a line into the Monas stand-in.</summary>
        public void MonasSays(string line)
        {
            monas.StandardInput.WriteLine(line);
            monas.StandardInput.Flush();
        }

        /// <summary>The next line the Monas stand-in prints that starts with the prefix.</summary>
        public string MonasExpect(string prefix, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            string line;
            // Each TryTake waits only for the time left before the deadline, clamped at 0.
            // Non-matching lines are consumed and dropped, so they cannot satisfy a later
            // expectation.
            while (MonasLines.TryTake(out line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (line.StartsWith(prefix))
                    return line;
            }
            throw new XunitException("Monas got no line starting with " + prefix);
        }

        public void MonasClear()
        {
            string line;
            // Takes without waiting until the queue is empty.
            while (MonasLines.TryTake(out line)) { }
        }

        public object Scalar(string text, params object[] nameValues)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = new SqlCommand(text, connection))
            {
                connection.Open();
                // nameValues holds pairs: even indexes are parameter names and odd ones their
                // values, so ("Id", 5) binds @Id to 5.
                for (int i = 0; i < nameValues.Length; i += 2)
                    command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                object result = command.ExecuteScalar();
                // ExecuteScalar gives null when there is no row and DBNull for a NULL column. Both
                // reach the caller as null.
                return result is DBNull ? null : result;
            }
        }

        /// <summary>A dispatcher that has answered the user id request.</summary>
        public RpcClient Dispatcher(int userID)
        {
            RpcClient dispatcher = new RpcClient(DispatcherPort);
            // The host sends RPCUserID first. Answering it and then waiting for Feature_MaxDrivers
            // returns a dispatcher past its handshake.
            dispatcher.Expect<RPCUserID>();
            dispatcher.Send(new RPCUserID { UserID = userID });
            dispatcher.Expect<Feature_MaxDrivers>();
            return dispatcher;
        }

        /// <summary>A device logged in as driver 1.</summary>
        public RpcClient Device(string session)
        {
            RpcClient device = new RpcClient(DevicePort);
            device.Send(new RPCLogin("driver1;secret", session));
            // The login reply and the event notes that follow it are both consumed, so a test's
            // own Expect sees later messages.
            device.Expect<RPCLogedOn>();
            device.Expect<RPCEventNotes>();
            return device;
        }

        /// <summary>The dispatcher gives driver 1 a Monas event and gets the result.</summary>
        public static AssignmentResult Assign(RpcClient dispatcher, int monasEventId)
        {
            dispatcher.Send(new AssignEvent { DriverId = 1, MonasEventId = monasEventId });
            // The reply is the AssignEvent with the same MonasEventId, and its Result carries the
            // outcome.
            return dispatcher.Expect<AssignEvent>(a => a.MonasEventId == monasEventId).Result;
        }

        public int DriverState()
        {
            // A missing row gives null from Scalar, which Convert.ToInt32 turns into 0.
            return Convert.ToInt32(Scalar("SELECT [State] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"));
        }

        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            // The condition is checked first, so one that already holds returns at once. Otherwise
            // it polls every 100 ms and returns false, without throwing, once past the deadline.
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Driver 1 idle with no events, in the database and, through a driver list reload, in
        /// the provider.
        /// </summary>
        public void ResetDriver()
        {
            Scalar("DELETE FROM davp.dbo.[NavigatorEvents]");
            Scalar("UPDATE davp.dbo.[NavigatorDrivers] SET [EventId] = NULL, [State] = 1 WHERE [id] = 1");
            // A short-lived dispatcher with user id 99 asks for a driver list reload. Waiting for
            // the echo makes sure the reload was handled before the test goes on.
            using (RpcClient dispatcher = Dispatcher(99))
            {
                dispatcher.Send(new DriverListChanged());
                dispatcher.Expect<DriverListChanged>();
            }
        }

        public void Dispose()
        {
            // Releases the host's ReadLine so its Main can return. The join is capped at 30
            // seconds, and the stubs are killed either way; a process that has already exited is
            // skipped.
            console.Type();
            host.Join(30000);
            foreach (Process process in new[] { sql, monas })
            {
                try { process.Kill(); } catch (InvalidOperationException) { }
            }
        }

        /// <summary>The host's console: ReadLine waits until a line is typed.</summary>
        sealed class ConsoleLine : TextReader
        {
            readonly ManualResetEventSlim typed = new ManualResetEventSlim();

            public void Type()
            {
                typed.Set();
            }

            public override string ReadLine()
            {
                // Blocks until Type sets the event, then returns an empty line. Later calls return
                // at once, because the event stays set.
                typed.Wait();
                return "";
            }
        }
    }

    /// <summary>
    /// Binds the name "host" to HostFixture, so xUnit creates one fixture for all tests in that
    /// collection and disposes it after them.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
