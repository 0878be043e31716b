using System;
using System.Linq;
using LanveRix.Data;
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
            host.ResetDriver();
        }

        RpcClient LoggedIn(string session)
        {
            RpcClient device = new RpcClient(HostFixture.DevicePort);
            device.Send(new RPCLogin("driver1;secret", session));
            device.Expect<RPCLogedOn>();
            return device;
        }

        [Fact]
        public void LoginSendsTheDeviceItsWorldAndSetsGsm()
        {
            using (RpcClient dispatcher = host.Dispatcher(7))
            using (RpcClient device = new RpcClient(HostFixture.DevicePort))
            {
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
                Assert.Equal(true, host.Scalar("SELECT [GSM] FROM davp.dbo.[NavigatorDrivers] WHERE [id] = 1"));
                dispatcher.Expect<RPCDriverStateChanged>();
            }
        }
    }
}
