/*
 * Drives the running host over its dispatcher and device sockets and checks the replies, the
 * database rows and the lines the Monas stub prints. Each test opens a device logged in as driver
 * 1 and one or more dispatchers through the shared HostFixture. It sends messages and waits with
 * Expect for the matching answers. The constructor resets driver 1 to idle with no events and
 * drains queued Monas lines, so every test starts from the same state. The collection attribute
 * gives all tests one shared host, and xUnit does not run tests of the same collection in
 * parallel.
 */
using System;
using System.Linq;
using External.MonasNet.Messages;
using LanveRix.Data;
using LanveRix.External.MonasNet.Messages;
using LanveRix.Messages.Data;
using LanveRix.RPC.PowerMessages;
using Xunit;

namespace LanveRix.Tests
{
    /// <summary>
    /// Dispatcher jobs: clients on the settings' port, with a device logged in as driver 1.
    /// </summary>
    [Collection("host")]
    public class DispatcherTests
    {
        /// <summary>
        /// The single fixture of the "host" collection, injected by xUnit into each test class
        /// instance.
        /// </summary>
        readonly HostFixture host;
        /// <summary>
        /// driver1 as converted by Common.Common.ToHex. The expected Monas lines carry it just
        /// before the Monas event id, as in "1;9;21;0;0;0;1;" + Driver1 + ";1.".
        /// </summary>
        static readonly string Driver1 = Common.Common.ToHex("driver1");

        public DispatcherTests(HostFixture host)
        {
            this.host = host;
            // xUnit builds a new instance per test, so this reset runs before every test. Clearing
            // the Monas lines after it keeps lines left by earlier tests from satisfying a later
            // MonasExpect.
            host.ResetDriver();
            host.MonasClear();
        }

        int CurrentEvent()
        {
            // A NULL EventId comes back from Scalar as null, and the ?? turns it into 0, so "no
            // current event" reads as 0.
            return Convert.ToInt32(host.Scalar("SELECT [EventId] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1") ?? 0);
        }

        /// <summary>The device works its event up to waiting for the finish.</summary>
        static RPCConfirmFinish WorkToFinish(RpcClient device, RpcClient owner)
        {
            // Each activity waits for the device to get the same activity back before the next is
            // sent, so the host sees Started, Finished and WaitingForFinish in that order. Only
            // after WaitingForFinish does the owning dispatcher get the RPCConfirmFinish returned
            // here.
            foreach (CrewActivity step in new[] { CrewActivity.Started, CrewActivity.Finished, CrewActivity.WaitingForFinish })
            {
                device.Send(new RPCCrewActivity(step));
                device.Expect<RPCCrewActivity>(a => a.Activity == step);
            }
            return owner.Expect<RPCConfirmFinish>();
        }

        [Fact]
        public void ConnectAsksTheUserAndTellsTheLicensedDrivers()
        {
            using (RpcClient dispatcher = new RpcClient(HostFixture.DispatcherPort))
            {
                // A raw connection: the host asks for the user id first and sends the licensed
                // drivers only after it is answered. Here that is one driver, driver 1.
                dispatcher.Expect<RPCUserID>();
                dispatcher.Send(new RPCUserID { UserID = 5 });
                Feature_MaxDrivers drivers = dispatcher.Expect<Feature_MaxDrivers>();
                Assert.Equal(1, drivers.Count);
                Assert.Equal(new[] { 1 }, drivers.Drivers);
                // Two pings, each within 2.5 seconds, show that the host keeps pinging a connected
                // dispatcher.
                dispatcher.Expect<ManagerPing>(null, 2500);
                dispatcher.Expect<ManagerPing>(null, 2500);
            }
        }

        [Fact]
        public void AssignEventAnswersOkQueuedTakenOrFailed()
        {
            using (RpcClient device = host.Device("assign-1"))
            using (RpcClient a = host.Dispatcher(21))
            using (RpcClient b = host.Dispatcher(22))
            {
                // Driver 1 is idle after the reset, so the first assignment is OK. The device then
                // gets the entity and persons of Monas event 1, the stored state becomes 2, and
                // Monas gets a code 9 line carrying user id 21.
                Assert.Equal(AssignmentResult.OK, HostFixture.Assign(a, 1));
                Entity entity = device.Expect<RPCEntity>(e => e.HasEntity).Entity;
                Assert.Equal("12 - 3 - FF - 1", entity.ObjectID);
                Assert.Equal("Riga", entity.City);
                Assert.Equal(1, entity.EventDbId);
                Assert.Equal(TimeSpan.FromMinutes(2), entity.Times[CrewActivity.MovingToObject]);
                Assert.Equal(new[] { "Anna", "Peter" }, device.Expect<RPCPerson>().Persons.Select(p => p.Name).ToArray());
                Assert.Equal(2, host.DriverState());
                Assert.Equal("1;9;21;0;0;0;1;" + Driver1 + ";1.", host.MonasExpect("1;9;"));

                // With event 1 current, event 2 is queued and Monas gets code 14. Dispatcher b
                // assigning the same event gets Taken, and Monas event id 0 gives Failed.
                Assert.Equal(AssignmentResult.Queued, HostFixture.Assign(a, 2));
                Assert.Equal("1;14;21;0;0;0;1;" + Driver1 + ";2.", host.MonasExpect("1;14;"));
                Assert.Equal(AssignmentResult.Taken, HostFixture.Assign(b, 2));
                Assert.Equal(AssignmentResult.Failed, HostFixture.Assign(a, 0));
            }
        }

        [Fact]
        public void UnassignFinishesTheCurrentEventOrCancelsAQueuedOne()
        {
            using (RpcClient device = host.Device("unassign-1"))
            using (RpcClient a = host.Dispatcher(23))
            {
                // Event 1 becomes current and event 2 is queued behind it.
                HostFixture.Assign(a, 1);
                HostFixture.Assign(a, 2);
                int current = CurrentEvent();
                // Unassigning the current event moves the device on to event 2 and writes an
                // archive row that keeps Monas id 1.
                a.Send(new UnassignEvent { DriverID = 1, EventID = current });
                Assert.Equal(2, device.Expect<RPCEntity>(e => e.HasEntity && e.Entity.EventDbId == 2).Entity.EventDbId);
                Assert.Equal(1, host.Scalar("SELECT [MonasEventId] FROM davp_archive.dbo.[NavigatorEvents] WHERE [id] = @Id", "Id", current));

                // Monas event 1 is assigned again and now queues behind event 2; its
                // NavigatorEvents id is looked up by Monas id.
                Assert.Equal(AssignmentResult.Queued, HostFixture.Assign(a, 1));
                int queued = Convert.ToInt32(host.Scalar("SELECT [id] FROM davp.dbo.[NavigatorEvents] WHERE [MonasEventId] = 1"));
                a.Send(new UnassignEvent { DriverID = 1, EventID = queued });
                // There is no reply to wait on here, so the test polls until the queued row is
                // gone and then checks that no archive row was written for it.
                Assert.True(HostFixture.Until(() => host.Scalar("SELECT [id] FROM davp.dbo.[NavigatorEvents] WHERE [id] = @Id", "Id", queued) == null));
                Assert.Null(host.Scalar("SELECT [id] FROM davp_archive.dbo.[NavigatorEvents] WHERE [id] = @Id", "Id", queued));
            }
        }

        [Fact]
        public void OwnershipIsTakenRefusedAndReleased()
        {
            using (RpcClient a = host.Dispatcher(24))
            using (RpcClient b = host.Dispatcher(25))
            {
                // Dispatcher a takes ownership of driver 1. The grant also reaches b as a Change
                // notice with OwnershipAllowed false.
                a.Send(new OwnershipRequest(1, false, Operation.DriverOperation, OwneshipType.Take, 0));
                Assert.True(a.Expect<OwnershipRequest>().OwnershipAllowed);
                Assert.False(b.Expect<OwnershipRequest>(r => r.RequestType == OwneshipType.Change).OwnershipAllowed);

                b.Send(new OwnershipRequest(1, false, Operation.DriverOperation, OwneshipType.Take, 0));
                // While a holds ownership, b's own Take is refused.
                Assert.False(b.Expect<OwnershipRequest>(r => r.RequestType == OwneshipType.Take).OwnershipAllowed);

                // a gives ownership up with a Change request. Waiting for the response to a's next
                // message, SetObjectCoordinates, makes sure the host has handled the Change before
                // b asks again and is granted.
                a.Send(new OwnershipRequest(1, false, Operation.DriverOperation, OwneshipType.Change, 0));
                a.Send(new SetObjectCoordinates { DriverID = 2 });
                a.Expect<SetObjectCoordinatesResponse>();
                b.Send(new OwnershipRequest(1, false, Operation.DriverOperation, OwneshipType.Take, 0));
                Assert.True(b.Expect<OwnershipRequest>(r => r.RequestType == OwneshipType.Take).OwnershipAllowed);
            }
        }

        [Fact]
        public void ADispatcherSetsTheDriversState()
        {
            using (RpcClient device = host.Device("set-1"))
            using (RpcClient a = host.Dispatcher(26))
            {
                // Setting stored state 6 from a dispatcher sends the device NoAction and then
                // state ID 5. Back to 1, the device gets 0, so in both cases the device's ID is
                // one less than the stored state.
                a.Send(new RPCDriverStateChanged(1, 6, "driver1"));
                Assert.Equal(CrewActivity.NoAction, device.Expect<RPCCrewActivity>().Activity);
                Assert.Equal(5, device.Expect<RPCState>().State.ID);
                Assert.Equal(6, host.DriverState());
                // The dispatcher gets the change back as well.
                a.Expect<RPCDriverStateChanged>();

                a.Send(new RPCDriverStateChanged(1, 1, "driver1"));
                Assert.Equal(0, device.Expect<RPCState>().State.ID);
                Assert.Equal(1, host.DriverState());
            }
        }

        [Fact]
        public void ConfirmFinishArchivesRefusesOrIsRefusedByALeavingOwner()
        {
            using (RpcClient device = host.Device("finish-1"))
            using (RpcClient a = host.Dispatcher(27))
            {
                HostFixture.Assign(a, 1);
                HostFixture.Assign(a, 2);
                // Event 1 is current and event 2 is queued.
                int first = CurrentEvent();
                RPCConfirmFinish confirm = WorkToFinish(device, a);
                // The last argument true confirms the finish: event 1 is archived with Monas id 1,
                // the device moves on to event 2, and the state settles back at 2.
                a.Send(new RPCConfirmFinish(confirm.StateID, "", "", confirm.DriverName, confirm.DriverID, true));
                device.Expect<RPCEntity>(e => e.HasEntity && e.Entity.EventDbId == 2);
                Assert.Equal(1, host.Scalar("SELECT [MonasEventId] FROM davp_archive.dbo.[NavigatorEvents] WHERE [id] = @Id", "Id", first));
                Assert.True(HostFixture.Until(() => host.DriverState() == 2));

                confirm = WorkToFinish(device, a);
                // The argument false refuses the finish: Monas gets a code 10 line for event 2
                // with user id 27, and the state settles at 4.
                a.Send(new RPCConfirmFinish(confirm.StateID, "", "", confirm.DriverName, confirm.DriverID, false));
                Assert.Equal("1;10;27;0;0;0;1;" + Driver1 + ";2.", host.MonasExpect("1;10;"));
                Assert.True(HostFixture.Until(() => host.DriverState() == 4));

                // With a new confirmation pending, the owning dispatcher is closed; the state must
                // still be 4 afterwards.
                device.Send(new RPCCrewActivity(CrewActivity.WaitingForFinish));
                a.Expect<RPCConfirmFinish>();
                a.Dispose();
                Assert.True(HostFixture.Until(() => host.DriverState() == 4));
            }
        }

        [Fact]
        public void AStateRequestIsApprovedOrRefusedAndTimesOut()
        {
            using (RpcClient device = host.Device("request-1"))
            using (RpcClient a = host.Dispatcher(28))
            {
                // State ID 5, named Lunch, with a zero time. The device asking for it makes the
                // owning dispatcher get a StateRequest.
                State lunch = new State(5, "Lunch", TimeSpan.Zero, new Colour());
                device.Send(new RPCState(lunch));
                StateRequest request = a.Expect<StateRequest>();
                // Answering with 1 instead of the requested ID puts the device at 0 and the stored
                // state at 1.
                a.Send(new StateRequest(1, "", "", request.DriverName, request.DriverID, request.NewStateID));
                device.Expect<RPCState>(s => s.State.ID == 0);
                Assert.Equal(1, host.DriverState());

                device.Send(new RPCState(lunch));
                request = a.Expect<StateRequest>();
                // Answering with the requested ID grants it, giving device ID 5 and stored state
                // 6.
                a.Send(new StateRequest(request.NewStateID, "", "", request.DriverName, request.DriverID, request.NewStateID));
                device.Expect<RPCState>(s => s.State.ID == 5);
                Assert.Equal(6, host.DriverState());

                // Lunch may be held 2 seconds: its owner is told, and told again a period later.
                StateTimeout timeout = a.Expect<StateTimeout>(t => t.DriverID == 1);
                // The timeout carries the stored state 6, not the device's 5.
                Assert.Equal(6, timeout.StateID);
                // A 4000 ms wait covers the second notice, which comes a period after the first.
                a.Expect<StateTimeout>(t => t.DriverID == 1, 4000);
            }
        }

        [Fact]
        public void ReloadNoticesReachDispatchersAndDevices()
        {
            using (RpcClient device = host.Device("reload-1"))
            using (RpcClient a = host.Dispatcher(29))
            {
                // A driver list reload answers with the licensed drivers and then echoes the
                // notice. A state list reload is echoed to the dispatcher and pushes the state
                // list to the device.
                a.Send(new DriverListChanged());
                a.Expect<Feature_MaxDrivers>();
                a.Expect<DriverListChanged>();

                a.Send(new StateListChanged());
                a.Expect<StateListChanged>();
                device.Expect<RPCStates>();

                // A note written straight into the table reaches the device only after
                // NoteListChanged. The finally block removes it and reloads, so the device is back
                // at two notes.
                host.Scalar("INSERT INTO davp.dbo.[NavigatorNotes] ([text], [position]) VALUES ('Late', 3)");
                try
                {
                    a.Send(new NoteListChanged());
                    Assert.Equal("Late", device.Expect<RPCEventNotes>().EventsNotes.Last().Note);
                }
                finally
                {
                    host.Scalar("DELETE FROM davp.dbo.[NavigatorNotes] WHERE [text] = 'Late'");
                    a.Send(new NoteListChanged());
                    device.Expect<RPCEventNotes>(n => n.EventsNotes.Count == 2);
                }
            }
        }

        [Fact]
        public void EventNotesGoToMonas()
        {
            using (RpcClient a = host.Dispatcher(30))
            {
                // Codes 11, 12 and 13 follow the order CrewComment, CrewPause, DispatcherComment.
                // Each line carries user id 30 and Monas event 7.
                int code = 11;
                foreach (GenerateEventNote.NoteType type in new[] { GenerateEventNote.NoteType.CrewComment, GenerateEventNote.NoteType.CrewPause, GenerateEventNote.NoteType.DispatcherComment })
                {
                    a.Send(new GenerateEventNote { DriverId = 1, MonasEventId = 7, MonasUserId = 30, Type = type });
                    Assert.Equal("1;" + code + ";30;0;0;0;1;" + Driver1 + ";7.", host.MonasExpect("1;" + code + ";"));
                    code++;
                }
            }
        }

        [Fact]
        public void ObjectCoordinatesComeFromTheLastFix()
        {
            using (RpcClient device = host.Device("coords-1"))
            using (RpcClient a = host.Dispatcher(31))
            {
                try
                {
                    // Waiting for DriverGPSChanged at the dispatcher makes sure the host has taken
                    // the fix before coordinates are asked for.
                    device.Send(new LanveRix.Messages.RPCGPS(new Location(56.97, 24.3) { Quality = SignalQuality.GSM_GPS }));
                    a.Expect<DriverGPSChanged>(g => g.Location.Latitude == 56.97);
                    a.Send(new SetObjectCoordinates { DriverID = 1, EventID = 2 });
                    SetObjectCoordinatesResponse response = a.Expect<SetObjectCoordinatesResponse>();
                    Assert.Equal(SetObjectCoordinateResult.Success, response.Result);
                    Assert.Equal("Shop", response.ObjectNumber);
                    // Object 2, numbered "Shop", now holds the fix's latitude.
                    Assert.Equal(56.97, host.Scalar("SELECT [latitude] FROM davp.dbo.[objects] WHERE [id] = 2"));

                    // A fix at 0,0 makes the request answer GpsZero.
                    device.Send(new LanveRix.Messages.RPCGPS(new Location(0, 0)));
                    a.Expect<DriverGPSChanged>(g => g.Location.Latitude == 0);
                    a.Send(new SetObjectCoordinates { DriverID = 1, EventID = 2 });
                    Assert.Equal(SetObjectCoordinateResult.GpsZero, a.Expect<SetObjectCoordinatesResponse>().Result);

                    // Driver 2 gives DriverNotFound.
                    a.Send(new SetObjectCoordinates { DriverID = 2, EventID = 2 });
                    Assert.Equal(SetObjectCoordinateResult.DriverNotFound, a.Expect<SetObjectCoordinatesResponse>().Result);
                }
                finally
                {
                    // Puts object 2's coordinates back for the other tests.
                    host.Scalar("UPDATE davp.dbo.[objects] SET [latitude] = 56.96, [longitude] = 24.20 WHERE [id] = 2");
                }
            }
        }

        [Fact]
        public void CheckHealthCancelsEventsWhoseMonasEventIsGone()
        {
            using (RpcClient a = host.Dispatcher(32))
            {
                HostFixture.Assign(a, 1);
                HostFixture.Assign(a, 2);
                try
                {
                    // Only the queued event whose Monas event is gone is cancelled.
                    host.Scalar("DELETE FROM davp.dbo.[events] WHERE [id] = 2");
                    a.Send(new CheckHealth());
                    Assert.True(HostFixture.Until(() => Convert.ToInt64(host.Scalar("SELECT COUNT(*) FROM davp.dbo.[NavigatorEvents]")) == 1));
                    Assert.Equal(1, host.Scalar("SELECT [MonasEventId] FROM davp.dbo.[NavigatorEvents]"));

                    // With every Monas event gone, the health check cancels the current event as
                    // well, and driver 1 returns to state 1.
                    host.Scalar("DELETE FROM davp.dbo.[events]");
                    a.Send(new CheckHealth());
                    Assert.True(HostFixture.Until(() => Convert.ToInt64(host.Scalar("SELECT COUNT(*) FROM davp.dbo.[NavigatorEvents]")) == 0));
                    Assert.True(HostFixture.Until(() => host.DriverState() == 1));
                }
                finally
                {
                    // Rebuilds Monas events 1 and 2 so that later tests can assign them.
                    host.Scalar("DELETE FROM davp.dbo.[events]");
                    host.Scalar("INSERT INTO davp.dbo.[events] ([id], [objectdbid], [eventname]) VALUES (1, 1, 'Burglary')");
                    host.Scalar("INSERT INTO davp.dbo.[events] ([id], [objectdbid], [eventname]) VALUES (2, 2, 'Fire')");
                }
            }
        }
    }
}
