/*
 * Checks the provider's value rules directly, then checks the dispatcher queue of ClientManager
 * over a real socket. The first test builds Login, DriverState and Driver objects and asserts what
 * each property reads back after a write. The second queues messages before anyone is connected,
 * starts the manager on port 22002 and reads what a connecting RpcClient receives.
 */
using System.Net.Sockets;
using External.MonasNet.Messages;
using LanveRix.External.MonasNet;
using LanveRix.External.MonasNet.Messages;
using LanveRix.RPC.PowerMessages;
using Xunit;

namespace LanveRix.Tests
{
    /// <summary>The provider's rules for logins, states and alarm objects.</summary>
    public class ProviderRuleTests
    {
        [Fact]
        public void LoginsStatesAndObjectsFollowTheirRules()
        {
            // The test expects only the first two semicolon-separated fields to be used. A single
            // field or null leaves HasEmptyFields true.
            Login login = new Login("driver1;secret;extra");
            Assert.Equal(new[] { "driver1", "secret" }, new[] { login.Name, login.Password });
            Assert.False(login.HasEmptyFields());
            Assert.True(new Login("driver1").HasEmptyFields());
            Assert.True(new Login(null).HasEmptyFields());

            // For the state with ID 1 the test expects every write to be refused: priority stays
            // 1, time and State.ID read 0, and the name stays Idle.
            DriverState idle = new DriverState(1, "Idle", 3, "text", 60);
            idle.Priority = 4;
            idle.Time = 30;
            idle.Name = "Other";
            Assert.Equal(new object[] { (short)1, 0, "Idle", 0 }, new object[] { idle.Priority, idle.Time, idle.Name, idle.State.ID });
            // For ID 3 the written priority 2 reads back as 5 and the text stays empty, while the
            // time 120 is kept; for ID 6 below, both writes are kept.
            DriverState moving = new DriverState(3, "Moving", 1, "", 600);
            moving.Priority = 2;
            moving.Text = "shown";
            moving.Time = 120;
            Assert.Equal(new object[] { (short)5, "", 120 }, new object[] { moving.Priority, moving.Text, moving.Time });
            DriverState lunch = new DriverState(6, "Lunch", 2, "", 60);
            lunch.Priority = 3;
            lunch.Name = "Break";
            Assert.Equal(new object[] { (short)3, "Break" }, new object[] { lunch.Priority, lunch.Name });

            // Object is normalised: leading zeros go and a missing fourth part becomes 0, so
            // 007-01-12 reads 7-1-12-0.
            Driver driver = new Driver(1, "secret");
            driver.Object = "007-01-12";
            Assert.Equal("7-1-12-0", driver.Object);
            // Here the test expects Object itself to read empty while the parts still take 12, 0
            // and 4. A two-part value also reads empty and leaves Line at 0.
            driver.Object = "12-3-000-4";
            Assert.Equal(new[] { "", "12", "0", "4" }, new[] { driver.Object, driver.Receiver, driver.ObjectNumber, driver.Subgroup });
            driver.Object = "1-2";
            Assert.Equal(new[] { "", "0" }, new[] { driver.Object, driver.Line });
        }

        [Fact]
        public void TheDispatcherQueueKeepsTheNewestTimeoutAndDropsWhatALeftClientCannotGet()
        {
            ClientManager manager = new ClientManager();
            try
            {
                // With nobody to tell, the first timeout waits and the second takes its place.
                manager.QueueMessage(new StateTimeout(6, "Lunch", "first", "driver1", 1), 0, null, MessageOperation.SendToOwner, MessageImportanceLevel.Medium);
                manager.QueueMessage(new StateTimeout(6, "Lunch", "second", "driver1", 1), 0, null, MessageOperation.SendToOwner, MessageImportanceLevel.Medium);
                using (Socket left = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // A reply to a dispatcher that has left can't be sent and holds back nothing.
                    manager.QueueMessage(new ManagerPing(), 7, new ManagerUser(7, left), MessageOperation.SendTo, MessageImportanceLevel.High);
                    // Start comes only after the queuing, so the dispatcher finds the queue
                    // already settled when it connects.
                    manager.Start(22002);
                    using (RpcClient dispatcher = new RpcClient(22002))
                    {
                        // The first frame a dispatcher gets is its RPCUserID; the queued timeout
                        // comes only after it.
                        dispatcher.Expect<RPCUserID>();
                        Assert.Equal("second", dispatcher.Expect<StateTimeout>().StateText);
                    }
                }
            }
            finally
            {
                // Done in finally so that a failed assertion still stops the manager before other
                // tests run.
                manager.Active = false;
                manager.Stop();
            }
        }
    }
}
