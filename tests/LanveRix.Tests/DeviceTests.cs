/*
 * Runs mobile-unit scenarios against the shared host fixture. Each test opens RpcClient
 * connections on the device port, often next to one or more dispatcher connections, and sends
 * login, GPS, state, crew-activity and image messages. It then checks the replies, what reaches
 * the dispatchers, the lines on the Monas feed, and the rows of driver 1 in davp and davp_archive.
 * Most tests start from host.Device, which the tests treat as driver1 already logged on. Assigned
 * adds a dispatcher who assigns event 1, so that the device holds an entity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using External.MonasNet.Messages;
using LanveRix.Data;
using LanveRix.External.MonasNet;
using LanveRix.External.MonasNet.Messages;
using LanveRix.Messages;
using LanveRix.Messages.Data;
using Xunit;

namespace LanveRix.Tests
{
    /// <summary>
    /// Device jobs: a mobile unit on port 22000 against the host and both stand-ins.
    /// </summary>
    [Collection("host")]
    public class DeviceTests
    {
        readonly HostFixture host;

        public DeviceTests(HostFixture host)
        {
            this.host = host;
            // xUnit builds a new instance of the class for every test, so ResetDriver runs before
            // each test. The [GSM] and [GPS] checks then start from the state the reset leaves.
            host.ResetDriver();
        }

        [Fact]
        public void LoginSendsTheDeviceItsWorldAndSetsGsm()
        {
            // The dispatcher connects before the device logs on, so it is already there to receive
            // the RPCDriverStateChanged that is checked at the end.
            using (RpcClient dispatcher = host.Dispatcher(7))
            using (RpcClient device = new RpcClient(HostFixture.DevicePort))
            {
                // The first argument joins user name and password with a semicolon. The second
                // argument names the session, which later tests reuse to take one over.
                device.Send(new RPCLogin("driver1;secret", "login-1"));
                device.Expect<RPCLogedOn>();
                Assert.Equal(5, device.Expect<RPCActivityData>().Colours.Count);
                Assert.False(device.Expect<RPCEntity>().HasEntity);
                device.Expect<RPCCrewActivity>();
                device.Expect<RPCPerson>();
                device.Expect<RPCEntityImages>();
                RPCStates states = device.Expect<RPCStates>();
                Assert.Equal(new[] { 0, 5 }, states.States.Select(s => s.ID).ToArray());
                Assert.Equal(0, device.Expect<RPCState>().State.ID);
                Assert.Equal(new[] { "On my way", "Need help" }, device.Expect<RPCEventNotes>().EventsNotes.Select(n => n.Note).ToArray());
                // A successful login is expected to set [GSM] on the row of driver 1.
                Assert.Equal(true, host.Scalar("SELECT [GSM] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"));
                dispatcher.Expect<RPCDriverStateChanged>();
            }
        }

        [Fact]
        public void ALoginThatTakesOverItsSessionKeepsTheDriverOn()
        {
            // Both clients log on with the same session name, so the second replaces the first.
            // The replacement must not log the driver off, so [GSM] is still expected to be true.
            using (RpcClient replaced = host.Device("takeover-1"))
            using (RpcClient device = host.Device("takeover-1"))
            {
                Assert.Equal(true, host.Scalar("SELECT [GSM] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"));
            }
        }
    
        [Fact]
        public void AWrongPasswordIsIgnoredAndAnEmptyLoginLogsOff()
        {
            using (RpcClient stranger = new RpcClient(HostFixture.DevicePort))
            {
                stranger.Send(new RPCLogin("driver1;wrong", "wrong-1"));
                // The test expects Quiet to report that no RPCLogedOn came: a wrong password gets
                // no logon reply at all.
                Assert.True(stranger.Quiet<RPCLogedOn>());
            }
            using (RpcClient device = host.Device("empty-1"))
            {
                // This waits for [GSM] to become true first, so that the false seen later can only
                // come from the empty login.
                Assert.True(HostFixture.Until(() => true.Equals(host.Scalar("SELECT [GSM] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"))));
                // An empty password is treated like a wrong one and gets no logon. A wholly empty
                // login string is what logs the driver off.
                device.Send(new RPCLogin("driver1;", "empty-1"));
                Assert.True(device.Quiet<RPCLogedOn>());
                device.Send(new RPCLogin("", "empty-1"));
                Assert.True(HostFixture.Until(() => false.Equals(host.Scalar("SELECT [GSM] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"))));
            }
        }

        /// <summary>Event 1 (object 1) assigned to driver 1 by a dispatcher, who stays its owner.</summary>
        RpcClient Assigned(RpcClient device, int userID)
        {
            RpcClient dispatcher = host.Dispatcher(userID);
            Assert.Equal(AssignmentResult.OK, HostFixture.Assign(dispatcher, 1));
            device.Expect<RPCEntity>(e => e.HasEntity);
            // The dispatcher goes back to the caller, who disposes it. It stays connected, so the
            // owner can still receive messages such as RPCConfirmFinish.
            return dispatcher;
        }

        [Fact]
        public void GpsFixesAreArchivedFlaggedAndReported()
        {
            using (RpcClient dispatcher = host.Dispatcher(8))
            using (RpcClient device = host.Device("gps-1"))
            {
                // The archive keeps rows from earlier tests, so the checks below compare against
                // this count plus the new fixes, not against an absolute number.
                long before = Convert.ToInt64(host.Scalar("SELECT COUNT(*) FROM davp_archive.dbo.[NavigatorDriverGPS]"));
                device.Send(new RPCGPS(new Location(56.9512, 24.1) { Quality = SignalQuality.GSM_GPS, Speed = 30f, Heading = 90f, Altitude = 12f }));
                device.Send(new RPCGPS(new Location(56.951, 24.1) { Quality = SignalQuality.GSM_GPS, Speed = 31f }));
                DriverGPSChanged changed = dispatcher.Expect<DriverGPSChanged>();
                Assert.Equal(1, changed.DriverID);
                // Only the first fix, 56.9512, is expected to reach the dispatcher as a
                // DriverGPSChanged.
                Assert.Equal(56.9512, changed.Location.Latitude);
                Assert.True(HostFixture.Until(() => Convert.ToInt64(host.Scalar("SELECT COUNT(*) FROM davp_archive.dbo.[NavigatorDriverGPS]")) == before + 2));
                // The latitude 56.9512 picks out the first fix, whose speed must be stored as the
                // float 30.
                Assert.Equal(30f, host.Scalar("SELECT [Speed] FROM davp_archive.dbo.[NavigatorDriverGPS] WHERE [Latitude] = 56.9512"));
                // COUNT(DISTINCT [Id]) equal to before + 2 shows that each archived fix received
                // its own Id.
                Assert.Equal(before + 2, Convert.ToInt64(host.Scalar("SELECT COUNT(DISTINCT [Id]) FROM davp_archive.dbo.[NavigatorDriverGPS]")));
                Assert.Equal(true, host.Scalar("SELECT [GPS] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"));

                // The zones start from the newest archived fix.
                DatabaseManager db = new DatabaseManager();
                db.SetServer("127.0.0.1,1433");
                db.SetUsername("navigator");
                db.SetPassword("navigator");
                db.ApplySettings();
                db.Connect();
                Dictionary<string, Tuple<double, double>> positions = new Dictionary<string, Tuple<double, double>>();
                db.GetLastDriverPositions(positions);
                Assert.Equal(56.951, positions["driver1"].Item1);

                // A fix with GSM-only quality is expected to clear the [GPS] flag.
                device.Send(new RPCGPS(new Location(56.952, 24.1) { Quality = SignalQuality.GSM }));
                Assert.True(HostFixture.Until(() => false.Equals(host.Scalar("SELECT [GPS] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"))));
            }
        }

        [Fact]
        public void IdleIsAppliedAndAFreeStateIsRequested()
        {
            using (RpcClient dispatcher = host.Dispatcher(9))
            using (RpcClient device = host.Device("state-1"))
            {
                device.Send(new RPCState(new State(0, "Idle", TimeSpan.Zero, new Colour())));
                // Idle (state 0) is applied directly and echoed back to the device.
                Assert.Equal(0, device.Expect<RPCState>().State.ID);

                // State 5 is not applied directly. Instead, the dispatcher is expected to get a
                // StateRequest from state 1 to state 6 for driver1.
                device.Send(new RPCState(new State(5, "Lunch", TimeSpan.Zero, new Colour())));
                StateRequest request = dispatcher.Expect<StateRequest>();
                Assert.Equal(6, request.NewStateID);
                Assert.Equal(1, request.StateID);
                Assert.Equal("driver1", request.DriverName);
            }
        }

        [Fact]
        public void WorkflowStepsMoveTheStateAndAskTheOwnerToFinish()
        {
            using (RpcClient device = host.Device("work-1"))
            using (RpcClient dispatcher = Assigned(device, 10))
            {
                // The feed is cleared so that MonasExpect only sees lines caused by this test.
                host.MonasClear();
                // A Finished sent before Started is expected to be ignored. The first line on the
                // feed is the Started one, and the first echo to the device other than Received is
                // Started.
                device.Send(new RPCCrewActivity(CrewActivity.Finished));
                device.Send(new RPCCrewActivity(CrewActivity.Started));
                Assert.StartsWith("1;6;0;0;0;0;1;", host.MonasExpect("1;6;"));
                Assert.Equal(CrewActivity.Started, device.Expect<RPCCrewActivity>(a => a.Activity != CrewActivity.Received).Activity);
                Assert.Equal(3, host.Scalar("SELECT [State] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"));

                // Once work has started, Finished and then WaitingForFinish each add a feed line.
                // WaitingForFinish also asks the owning dispatcher to confirm the finish, and
                // [State] ends at 5.
                device.Send(new RPCCrewActivity(CrewActivity.Finished));
                host.MonasExpect("1;7;");
                device.Send(new RPCCrewActivity(CrewActivity.WaitingForFinish));
                host.MonasExpect("1;8;");
                RPCConfirmFinish confirm = dispatcher.Expect<RPCConfirmFinish>();
                Assert.Equal(1, confirm.DriverID);
                Assert.Equal(5, confirm.StateID);
                Assert.Equal(5, host.Scalar("SELECT [State] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"));
            }
        }

        [Fact]
        public void ImagesOfTheEventObjectComeScaledInChunks()
        {
            // Two solid 400×300 JPEGs are stored for object 1 under the names Red and Blue, so the
            // device's image list and the order of its IDs can be checked.
            foreach (Color colour in new[] { Color.Red, Color.Blue })
            {
                using (Bitmap bitmap = new Bitmap(400, 300))
                using (Graphics g = Graphics.FromImage(bitmap))
                using (MemoryStream jpeg = new MemoryStream())
                {
                    g.Clear(colour);
                    bitmap.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                    host.Scalar("INSERT INTO davp.dbo.[objectimages] ([objectid], [imagename], [image]) VALUES (1, @Name, @Image)", "Name", colour.Name, "Image", jpeg.ToArray());
                }
            }
            // The finally block deletes every row of [objectimages], so images from this test
            // never reach another test, even when an assertion fails.
            try
            {
                using (RpcClient device = host.Device("image-1"))
                using (RpcClient dispatcher = Assigned(device, 11))
                {
                    RPCEntityImages images = device.Expect<RPCEntityImages>(i => i.Count > 0);
                    Assert.Equal(new[] { "Red", "Blue" }, images.IDs.Select(id => images.Names[id]).ToArray());

                    // The loop below expects chunks for two image IDs in answer to this request
                    // for image 0 at 64×48.
                    device.Send(new RPCEntityImageRequest(0, 64, 48));
                    Dictionary<int, MemoryStream> joined = new Dictionary<int, MemoryStream>();
                    // The first chunk of an image creates a stream whose capacity is that chunk's
                    // Length. For example, with Length 5000 the image is complete once 5000 bytes
                    // are joined. The loop ends when two IDs are complete.
                    while (joined.Count < 2 || joined.Values.Any(s => s.Length < s.Capacity))
                    {
                        RPCImageStream chunk = device.Expect<RPCImageStream>();
                        if (!joined.ContainsKey(chunk.ID))
                            joined[chunk.ID] = new MemoryStream(chunk.Length);
                        // Chunks must arrive in order: each chunk's Index has to equal the number
                        // of bytes already joined for its ID.
                        Assert.Equal(joined[chunk.ID].Length, chunk.Index);
                        joined[chunk.ID].Write(chunk.Data, 0, chunk.Data.Length);
                    }
                    foreach (MemoryStream image in joined.Values)
                    {
                        image.Position = 0;
                        // Every joined image must decode as a bitmap scaled to exactly 64×48.
                        using (Bitmap bitmap = new Bitmap(image))
                            Assert.Equal(new Size(64, 48), bitmap.Size);
                    }
                }
            }
            finally
            {
                host.Scalar("DELETE FROM davp.dbo.[objectimages]");
            }
        }

        [Fact]
        public void ALostConnectionLogsTheDriverOff()
        {
            // No using block here, because the test disposes the client in the middle to stand for
            // a dropped connection.
            RpcClient device = host.Device("lost-1");
            device.Send(new RPCGPS(new Location(56.95, 24.1) { Quality = SignalQuality.GSM_GPS }));
            // The test waits for [GPS] to be set first, so the later false on both flags can only
            // come from the disconnect.
            Assert.True(HostFixture.Until(() => true.Equals(host.Scalar("SELECT [GPS] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"))));
            device.Dispose();
            Assert.True(HostFixture.Until(() => false.Equals(host.Scalar("SELECT [GSM] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"))
                && false.Equals(host.Scalar("SELECT [GPS] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"))));
        }
    }
}
