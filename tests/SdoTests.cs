/*
 * Drives the Sdo client for node 5 directly, with a channel that only records sent frames, and
 * feeds replies by hand on identifier 0x585. The tests check the order in which queued exchanges
 * go out, the per-frame retry limit and which identifiers the client accepts.
 */
using System;
using System.Collections.Generic;
using Obtanix.Can;
using Obtanix.DataAccess;
using Obtanix.Utility;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class SdoTests
    {
        /// <summary>
        /// Keeps every sent payload in order; nothing arrives through MessageReceived, so replies
        /// come only from Reply.
        /// </summary>
        private class RecordingChannel : ICanChannel
        {
            public readonly List<byte[]> Sent = new List<byte[]>();
            public event CanMessageReceivedDelegate MessageReceived;

            public void Send(CanIdentifier identifier, byte[] data)
            {
                Sent.Add(data);
            }

            public void ReceiveFilterAllow(uint identifier, uint mask, bool extended)
            {
            }
        }

        private readonly RecordingChannel _channel = new RecordingChannel();

        private static CanIdentifier Id(uint value)
        {
            return new CanIdentifier(CanIdentifier.SizeEnum.Standard, value);
        }

        /// <summary>
        /// Delivers a frame as if node 5 had sent it on 0x585.
        /// </summary>
        private static void Reply(Sdo sdo, params byte[] frame)
        {
            sdo.ReceiveMessage(Id(0x585), new MemoryDataStream(frame, true, false));
        }

        [Fact]
        public void QueuedExchangesGoOutByPriorityThenArrival()
        {
            var sdo = new Sdo(5, _channel, TimeSpan.FromSeconds(1));
            // The first exchange goes out at once because nothing is pending, and the other three
            // wait in the queue.
            sdo.Send(new SdoUpload(0x100001, (e, d) => { }), 250);
            sdo.Send(new SdoUpload(0x100002, (e, d) => { }), 300);
            sdo.Send(new SdoUpload(0x100003, (e, d) => { }), 100);
            sdo.Send(new SdoUpload(0x100004, (e, d) => { }), 100);
            // Each reply echoes the index and subindex of the latest request with 0x4F, an
            // expedited upload response, which completes that exchange and lets the next one go
            // out.
            for (int i = 0; i < 4; i++)
            {
                byte[] request = _channel.Sent[_channel.Sent.Count - 1];
                Reply(sdo, 0x4F, request[1], request[2], request[3], 0, 0, 0, 0);
            }

            // Byte 3 holds the subindex. Subindex 1 was sent at once, then the queue followed the
            // smallest priority number with ties in arrival order: 3 and 4 at 100, then 2 at 300.
            Assert.Equal(new byte[] { 1, 3, 4, 2 }, _channel.Sent.ConvertAll(frame => frame[3]).ToArray());
            Assert.False(sdo.HasPendingExchanges);
        }

        [Fact]
        public void EachFrameIsResentOnceBeforeTheRetryLimit()
        {
            var sdo = new Sdo(5, _channel, TimeSpan.Zero);
            sdo.Send(new SdoUpload(0x100A00, (e, d) => { }), 250);

            Assert.Equal(Sdo.RetryStatus.Resent, sdo.Retry());
            // A segmented-upload response announcing 10 bytes completes the initiate step and
            // sends the segment request 0x60, whose retry count starts fresh.
            Reply(sdo, 0x41, 0x0A, 0x10, 0x00, 10, 0, 0, 0);
            Assert.Equal(Sdo.RetryStatus.Resent, sdo.Retry());
            Assert.Equal(Sdo.RetryStatus.RetryLimitExceeded, sdo.Retry());
            // Command bytes: the initiate request and its resend, then the segment request and its
            // resend.
            Assert.Equal(new byte[] { 0x40, 0x40, 0x60, 0x60 }, _channel.Sent.ConvertAll(frame => frame[0]).ToArray());
        }

        [Fact]
        public void FrameOnTheOwnRequestIdentifierIsIgnored()
        {
            var sdo = new Sdo(5, _channel, TimeSpan.FromSeconds(1));
            sdo.Send(new SdoUpload(0x100A00, (e, d) => { }), 250);

            // 0x605 is the client's own request identifier for node 5, and only the server's 0x585
            // is accepted.
            Assert.False(sdo.WillReceiveMessage(Id(0x605)));
            Assert.True(sdo.WillReceiveMessage(Id(0x585)));
        }
    }
}
