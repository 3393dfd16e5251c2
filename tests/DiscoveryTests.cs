/*
 * Checks how the factory turns heartbeats on the bus into sessions: only an Operational heartbeat
 * from a node identifier creates one, a repeated heartbeat adds no second one, and none is created
 * once building is aborted or the factory is disposed. Tests that assert nothing happened call
 * Flush first, so that the earlier frames have been handled.
 */
using System.Collections.Generic;
using Obtanix.DataAccess;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void OperationalHeartbeatGivesOneConnectedSession()
        {
            using (var bench = new Bench())
            {
                ISession session = bench.Connect();

                // The expected application identifier is the 0x100A00 string with .sid added; the
                // network identifier joins the vendor ID 0x170 in 0x101801, written in decimal as
                // 368, serial 12345 and node 5.
                Assert.Equal("Valve-2.4.1.sid", session.ApplicationId.ToString());
                Assert.Equal("368-12345-5", session.DeviceNetworkId);
                bench.Node.SendHeartbeat(0x05);
                bench.Flush();
                Assert.Single(bench.Sessions);
            }
        }

        [Fact]
        public void OnlyOperationalHeartbeatsOfNodeIdentifiersCreateSessions()
        {
            using (var bench = new Bench())
            {
                // 0x00, 0x04 and 0x7F are the CiA 301 boot-up, Stopped and Pre-operational states;
                // then come an empty frame, an unknown state, node 0 and an SDO request.
                bench.Send(0x705, 0x00);
                bench.Send(0x705, 0x04);
                bench.Send(0x705, 0x7F);
                bench.Send(0x705);
                bench.Send(0x705, 0x01);
                bench.Send(0x700, 0x05);
                bench.Send(0x605, 0x05);
                bench.Flush();

                Assert.Empty(bench.Sessions);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoSessionAfterAbortBuildingSessionsOrDispose(bool dispose)
        {
            using (var bench = new Bench())
            {
                // The heartbeat goes out while the UI thread is held by this action, so whatever
                // the host posts for it runs only after the abort or dispose.
                bench.Run(() =>
                {
                    bench.Node.SendHeartbeat(0x05);
                    if (dispose)
                        bench.Factory.Dispose();
                    else
                        bench.Factory.AbortBuildingSessions();
                });
                bench.Node.SendHeartbeat(0x05);
                bench.Flush();

                Assert.Empty(bench.Sessions);
            }
        }

        [Fact]
        public void MessageFilterPassesTheSdoAndHeartbeatBlocksOnly()
        {
            using (var bench = new Bench())
            {
                var received = new List<uint>();
                bench.HostChannel.MessageReceived += (channel, frame) => received.Add(frame.Identifier.Value);
                foreach (uint identifier in new uint[] { 0x181, 0x57F, 0x580, 0x5FF, 0x600, 0x67F, 0x680, 0x700, 0x780 })
                    bench.Send(identifier, 0x7F);
                bench.Flush();

                // 0x57F, 0x680 and 0x780 lie just outside the SDO and heartbeat blocks; the final
                // 0x77F is Flush's marker frame, which this handler also records.
                Assert.Equal(new uint[] { 0x580, 0x5FF, 0x600, 0x67F, 0x700, 0x77F }, received);
            }
        }

        private class OtherProtocolProperties : IProtocolProperties
        {
        }

        [Fact]
        public void IsCompatibleWithCanOpenPropertiesOnly()
        {
            using (var bench = new Bench())
            {
                Assert.True(bench.Factory.IsCompatible(new CanOpenProtocolProperties(System.TimeSpan.FromSeconds(1))));
                Assert.False(bench.Factory.IsCompatible(new OtherProtocolProperties()));
            }
        }
    }
}
