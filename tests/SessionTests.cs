/*
 * Covers the session lifecycle against the bench node. The tests check how identity entries become
 * the application ID and the device network ID, and that the session aborts when identity entries
 * are unreadable or change. They also cover waiting for a required SID document, reconnecting
 * after the node falls silent, and the unsupported shutdown, reset and run-status requests. Checks
 * rely on the ordered event names the bench records.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// In the rows, vendor 7 prefixes the application ID with its number, and vendor 368 with
        /// 0x100A00 removed gets CANopen-368-12345-5.sid, built from the same fields as the device
        /// network ID. With 0x101804 removed, the middle field of the device network ID becomes 0.
        /// </summary>
        [Theory]
        [InlineData(7u, 0u, "7-Valve-2.4.1.sid", "7-12345-5")]
        [InlineData(0x170u, 0x100A00u, "CANopen-368-12345-5.sid", "368-12345-5")]
        [InlineData(0x170u, 0x101804u, "Valve-2.4.1.sid", "368-0-5")]
        public void IdentityGivesApplicationIdAndDeviceNetworkId(uint vendorId, uint missingEntry, string applicationId, string deviceNetworkId)
        {
            using (var bench = new Bench(false, vendorId))
            {
                bench.Node.Entries.Remove(missingEntry);
                ISession session = bench.Connect();

                Assert.Equal(applicationId, session.ApplicationId.ToString());
                Assert.Equal(deviceNetworkId, session.DeviceNetworkId);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnreadableVendorIdOrVersionAbortsTheSession(bool vendorIdMissing)
        {
            using (var bench = new Bench())
            {
                // Either 0x101801 is removed or 0x100A00 holds bytes that the session does not
                // accept, and the heartbeat then starts identification.
                if (vendorIdMissing)
                    bench.Node.Entries.Remove(0x101801u);
                else
                    bench.Node.Entries[0x100A00] = new byte[] { 0x56, 0xC3, 0xA9, 0xFF, 0x31 };
                bench.Node.SendHeartbeat(0x05);

                Assert.True(bench.Has("Disposed"));
                // Aborted comes before Disposed, and no other event is recorded.
                Assert.Equal(new[] { "Aborted", "Disposed" }, bench.Events);
                Assert.True(bench.Session.IsDisposed);
            }
        }

        [Fact]
        public void RequiredSidDocumentIsRequestedAndConnectsWhenAssigned()
        {
            using (var bench = new Bench(true))
            {
                bench.Node.SendHeartbeat(0x05);
                Assert.True(bench.Has("SidRequested"));
                ISession session = bench.Session;
                var security = new SecurityDescriptor { ServlinkAuthenticationType = SecurityDescriptor.ServlinkAuthenticationTypes.SecurityLevel };

                // A document for another application ID is refused with InvalidOperationException
                // and leaves the session unconnected.
                Assert.Throws<InvalidOperationException>(() => bench.Run(() =>
                    session.SidDocument = new SidDocument(new ApplicationIdentifier("Other", ".sid"), security)));
                Assert.False(session.IsConnected);
                bench.Run(() => session.SidDocument = new SidDocument(session.ApplicationId, security));
                Assert.True(session.IsConnected);
                Assert.Equal(new[] { "SidRequested", "Connected" }, bench.Events);
            }
        }

        [Theory]
        [InlineData(0x101801u)]
        [InlineData(0x101804u)]
        public void ChangedIdentityAbortsTheSession(uint entry)
        {
            using (var bench = new Bench())
            {
                bench.Connect();
                // Overwriting the vendor or serial entry after connecting is detected:
                // DeviceIdentityChanged is the second event, Disposed the last, and Aborted is
                // among them.
                bench.Node.Entries[entry] = BitConverter.GetBytes(99u);

                Assert.True(bench.Has("Disposed"));
                Assert.Equal("DeviceIdentityChanged", bench.Events[1]);
                Assert.Equal("Disposed", bench.Events[bench.Events.Count - 1]);
                Assert.Contains("Aborted", bench.Events);
            }
        }

        [Fact]
        public void SilentNodeIsRetriedAndReconnected()
        {
            using (var bench = new Bench())
            {
                ISession session = bench.Connect();
                // A silent node makes the session report Reconnecting, and once the node answers
                // again after 600 ms the session reports Reconnected.
                bench.Node.Silent = true;
                Assert.True(bench.Has("Reconnecting"));
                System.Threading.Thread.Sleep(600);
                bench.Node.Silent = false;

                Assert.True(bench.Has("Reconnected"));
                Assert.Equal(new[] { "Connected", "Reconnecting", "Reconnected" }, bench.Events);
                string statistics = null;
                bench.Run(() => statistics = session.CommunicationStatistics);
                // The statistics text carries a "Total: n" field, which is expected to be at least
                // 2 after the reconnect.
                Assert.True(int.Parse(Regex.Match(statistics, @"Total: (\d+)").Groups[1].Value) >= 2);
            }
        }

        [Fact]
        public void RequestsAreUnsupportedAndASecondDisposeDoesNothing()
        {
            using (var bench = new Bench())
            {
                ISession session = bench.Connect();
                var results = new SessionRequestResult[3];
                // Each request reports Unsupported through its callback.
                session.Shutdown(result => results[0] = result);
                session.Reset(result => results[1] = result);
                session.GetRunStatus((result, running) => results[2] = result);
                Assert.All(results, result => Assert.Equal(SessionRequestResult.Unsupported, result));

                bench.Run(session.Dispose);
                // The second Dispose adds no event, so Disposed appears once.
                bench.Run(session.Dispose);
                Assert.Equal(new[] { "Connected", "Disposed" }, bench.Events);
            }
        }
    }
}
