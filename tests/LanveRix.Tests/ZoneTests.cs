/*
 * Runs the host end to end for zones and motion, and also checks ZoneManager, zone equality and
 * the haversine distance on their own. The host tests send GPS fixes from a device RpcClient and
 * drive dispatchers through HostFixture. They read the lines the host writes to the Monas link,
 * matching each by its prefix. The rule tests feed ZoneManager directly and watch its events.
 */
using System;
using System.Collections.Generic;
using LanveRix.Data;
using LanveRix.External.MonasNet.Messages;
using LanveRix.Host.ZoneModule;
using LanveRix.Messages;
using LanveRix.Messages.Data;
using HaversineFormula;
using Xunit;

namespace LanveRix.Tests
{
    /// <summary>
    /// The Monas link, zones and motion: GPS fixes of a device against the seeded zone "Depot"
    /// (57.00 to 57.02, 25.00 to 25.02) and the objects of the Monas events.
    /// </summary>
    [Collection("host")]
    public class ZoneTests
    {
        /// <summary>
        /// Shared by the "host" collection, whose tests xunit runs one at a time. The constructor
        /// resets the driver because xunit makes a new instance for each test.
        /// </summary>
        readonly HostFixture host;
        static readonly string Notes = "1;12;3;45;0;1;" + Common.Common.ToHex("driver1") + ";";
        /// <summary>
        /// The zone name, hex-encoded as it appears at the end of the zone lines.
        /// </summary>
        static readonly string Depot = Common.Common.ToHex("Depot");

        public ZoneTests(HostFixture host)
        {
            this.host = host;
            host.ResetDriver();
        }

        /// <summary>
        /// Each fix carries GSM_GPS quality.
        /// </summary>
        static void Fix(RpcClient device, double lat, double lon)
        {
            device.Send(new RPCGPS(new Location(lat, lon) { Quality = SignalQuality.GSM_GPS }));
        }

        /// <summary>Inside the zone long enough that no earlier leave is still being timed.</summary>
        void Settle(RpcClient device)
        {
            // Sends a fix inside Depot, then waits longer than any leave still being timed from
            // earlier tests. MonasClear then ensures only this test's lines are matched.
            Fix(device, 57.01, 25.01);
            System.Threading.Thread.Sleep(3500);
            host.MonasClear();
        }

        [Fact]
        public void LeavingAndComingBackToTheZoneIsReported()
        {
            using (RpcClient device = host.Device("zone-1"))
            {
                Settle(device);
                Fix(device, 57.05, 25.05);
                // Leaving gives a 1;3 line carrying the driver and the zone.
                Assert.Equal("1;3;12;3;45;0;1;" + Common.Common.ToHex("driver1") + ";" + Depot + ".", host.MonasExpect("1;3;"));
                // The device comes back after 1.5 s. The test expects the 1;5 line no sooner than
                // 1.5 s after the return fix.
                System.Threading.Thread.Sleep(1500);
                Fix(device, 57.01, 25.01);
                DateTime back = DateTime.Now;
                Assert.Equal("1;5;12;3;45;0;1;" + Common.Common.ToHex("driver1") + ";" + Depot + ".", host.MonasExpect("1;5;"));
                Assert.True(DateTime.Now - back >= TimeSpan.FromSeconds(1.5));
            }
        }

        [Fact]
        public void SettingsReloadOnMonasNoticeAndTheLinkComesBack()
        {
            // After a restart the link must greet again: first TYPE=Navigation within 15 s, then
            // 3;.
            host.RestartMonas();
            host.MonasExpect("TYPE=Navigation", 15000);
            host.MonasExpect("3;.");
            // With drivertimeouts set to 0, the 2;. notice must make the host reload the setting.
            // The 1000 ms pause gives the reload time to finish.
            host.Scalar("UPDATE davp.dbo.[variables] SET [val1] = '0' WHERE [title] = 'drivertimeouts'");
            try
            {
                host.MonasSays("2;.");
                System.Threading.Thread.Sleep(1000);
                using (RpcClient device = host.Device("zone-2"))
                {
                    Settle(device);
                    Fix(device, 57.05, 25.05);
                    host.MonasExpect("1;3;");
                    // With the setting at 0, a 1;4 line without the zone must follow the leave
                    // within 3 s.
                    Assert.Equal("1;4;12;3;45;0;1;" + Common.Common.ToHex("driver1") + ".", host.MonasExpect("1;4;", 3000));
                    Fix(device, 57.01, 25.01);
                    host.MonasExpect("1;5;", 3000);
                }
            }
            finally
            {
                // The setting is restored and announced again, so later tests in the collection
                // see it at 1.
                host.Scalar("UPDATE davp.dbo.[variables] SET [val1] = '1' WHERE [title] = 'drivertimeouts'");
                host.MonasSays("2;.");
            }
        }

        [Fact]
        public void ADriverInAFreeStateIsNotReported()
        {
            using (RpcClient device = host.Device("zone-3"))
            using (RpcClient dispatcher = host.Dispatcher(40))
            {
                Settle(device);
                // The device waits for the state with ID 5 before it moves, so the leave happens
                // in that state.
                dispatcher.Send(new RPCDriverStateChanged(1, 6, "driver1"));
                device.Expect<RPCState>(s => s.State.ID == 5);
                Fix(device, 57.05, 25.05);
                // No 1;3 line may arrive within 2.5 s; MonasExpect throws when none comes.
                Assert.Throws<Xunit.Sdk.XunitException>(() => host.MonasExpect("1;3;", 2500));
            }
        }

        [Fact]
        public void MovingAwayAndReachingTheObjectAreReported()
        {
            using (RpcClient device = host.Device("motion-1"))
            using (RpcClient dispatcher = host.Dispatcher(41))
            {
                Fix(device, 56.90, 24.10);
                // Waiting for the dispatcher to see the fix makes sure the host has the start
                // position before the assignment.
                dispatcher.Expect<DriverGPSChanged>(g => g.Location.Latitude == 56.90);
                Assert.Equal(AssignmentResult.OK, HostFixture.Assign(dispatcher, 1));
                // The state after the new event comes once the zone watcher has taken the start.
                device.Expect<RPCEntity>(e => e.HasEntity);
                device.Expect<RPCState>();
                // The test waits for Started to come back to the device before clearing the link.
                device.Send(new RPCCrewActivity(CrewActivity.Started));
                device.Expect<RPCCrewActivity>(a => a.Activity == CrewActivity.Started);
                host.MonasClear();

                Fix(device, 56.91, 24.10);
                // A fix 0.01° further north, about 1.1 km, gives the 1;1 line.
                Assert.Equal("1;1;0;0;0;0;1;" + Common.Common.ToHex("driver1") + ";1.", host.MonasExpect("1;1;"));
                // At 56.9502 the test expects the 1;2 line, a Finished crew activity on the device
                // and driver state 4.
                Fix(device, 56.9502, 24.10);
                Assert.Equal("1;2;0;0;0;0;1;" + Common.Common.ToHex("driver1") + ";1.", host.MonasExpect("1;2;"));
                Assert.Equal(CrewActivity.Finished, device.Expect<RPCCrewActivity>(a => a.Activity == CrewActivity.Finished).Activity);
                Assert.Equal(4, host.DriverState());
            }
        }
    }

    /// <summary>The rules the zone and motion watching rest on, without the host.</summary>
    public class ZoneRuleTests
    {
        [Fact]
        public void RayCastingTellsInsideFromOutside()
        {
            // An L-shaped zone: its notch (lat 1..2, lon 1..2) is outside.
            List<string> left = new List<string>();
            // Driver d is bound to zone 1, named L, and OnRequestLastPositions answers with no
            // positions. The 1 h return timeout keeps any timeout from firing during the test.
            using (ZoneManager zones = new ZoneManager())
            {
                zones.OnRequestLastPositions += () => zones.HandleDriverPositions(new Dictionary<string, Tuple<double, double>>());
                zones.OnDriverLeftZone += (driver, zone) => left.Add(zone);
                zones.HandleDrivers(new List<string> { "d" });
                zones.HandleZoneList(new Dictionary<string, Dictionary<int, string>> { { "d", new Dictionary<int, string> { { 1, "L" } } } });
                zones.HandleZonePolygons(new Dictionary<int, List<Tuple<double, double>>>
                {
                    { 1, new List<Tuple<double, double>> { T(0, 0), T(2, 0), T(2, 1), T(1, 1), T(1, 2), T(0, 2) } }
                });
                zones.DriverDidNotReturnToZoneTimeout = TimeSpan.FromHours(1);

                // (0.5, 1.5) lies in the arm with lat 0..1. (1.5, 1.5) lies in the notch, inside
                // the polygon's bounding box but outside its edges, so a leave must be reported.
                zones.HandleGPS("d", 0.5, 1.5);
                zones.HandleGPS("d", 1.5, 1.5);
                Assert.Equal(new[] { "L" }, left);
                // The device goes back inside at (1.5, 0.5), then out past lat 2. The test expects
                // no second entry.
                zones.HandleGPS("d", 1.5, 0.5);
                zones.HandleGPS("d", 3, 0.5);
                Assert.Equal(1, left.Count);
            }
        }

        [Fact]
        public void MotionNamesADriverAddedAloneAndStopsWithTheManager()
        {
            List<string> moved = new List<string>();
            // Motion start is on with a start distance of 100. AddDriver alone, without
            // HandleDrivers, must be enough for the driver to be watched.
            ZoneManager zones = new ZoneManager { MotionStartEnabled = true, MovementStartDistance = 100 };
            zones.OnDriverMotionStart += driver => { lock (moved) moved.Add(driver); };
            zones.AddDriver("d");
            zones.HandleGPS("d", 57.0, 25.0);
            zones.SetDriverAcquired("d", 57.5, 25.0);
            // A move of 0.01° latitude follows the acquire. The event may come from another
            // thread, so the list is locked and polled for up to 3 s.
            zones.HandleGPS("d", 57.01, 25.0);
            Assert.True(HostFixture.Until(() => { lock (moved) return moved.Count == 1; }, 3000));
            Assert.Equal("d", moved[0]);

            // After Dispose, the same steps must raise nothing within 2.5 s.
            zones.Dispose();
            zones.SetDriverReleased("d");
            zones.SetDriverAcquired("d", 57.5, 25.0);
            zones.HandleGPS("d", 57.02, 25.0);
            Assert.False(HostFixture.Until(() => { lock (moved) return moved.Count > 1; }, 2500));
        }

        [Fact]
        public void ZonesAndTheirPointsEqualTheirCopies()
        {
            DriverZone zone = new DriverZone(5, true, "Depot", 4);
            DriverZonePoint point = new DriverZonePoint(1, 5, 57.0, 25.0, 2);
            // HashSet.Contains uses GetHashCode and Equals, so a copy must match on both. A
            // different second argument must make two zones unequal.
            Assert.Contains(zone.Copy(), new HashSet<DriverZone> { zone });
            Assert.Contains(point.Copy(), new HashSet<DriverZonePoint> { point });
            Assert.NotEqual(zone, new DriverZone(5, false, "Depot", 4));
        }

        static Tuple<double, double> T(double lat, double lon)
        {
            return Tuple.Create(lat, lon);
        }

        [Fact]
        public void HaversineGivesGreatCircleDistances()
        {
            Position a = new Position { Latitude = 0, Longitude = 0 };
            Position b = new Position { Latitude = 0, Longitude = 1 };
            // One degree of longitude on the equator is 111.19 km and 180 degrees is 20015.09 km.
            // Both are consistent with an earth radius of 6371 km, and the last argument compares
            // to 2 decimal places.
            Assert.Equal(111.19, Haversine.Distance(a, b, DistanceType.Kilometers), 2);
            Assert.Equal(69.12, Haversine.Distance(a, b, DistanceType.Miles), 2);
            Assert.Equal(20015.09, Haversine.Distance(a, new Position { Latitude = 0, Longitude = 180 }, DistanceType.Kilometers), 2);
        }
    }
}
