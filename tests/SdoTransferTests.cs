/*
 * Checks SDO upload and download exchanges frame by frame without a channel: Request captures the
 * frame an exchange would send next and Reply feeds it a server frame. The tests cover a segmented
 * upload from start to end and which abort codes restart a transfer or fail it. They also cover
 * replies that arrive repeated, late or after a local abort, segment replies with the wrong toggle
 * bit, and uploads whose segments disagree with the announced size.
 */
using System.Collections.Generic;
using System.IO;
using Obtanix.DataAccess;
using Obtanix.Utility;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class SdoTransferTests
    {
        private static byte[] Request(IMessageExchange exchange)
        {
            var dataStream = new MemoryDataStream(true);
            exchange.WriteRequestTo(dataStream);
            return dataStream.EncodedData;
        }

        private static void Reply(IMessageExchange exchange, params byte[] frame)
        {
            exchange.ReadReplyFrom(new MemoryDataStream(frame, true, false));
        }

        [Fact]
        public void SegmentedUploadHandsOnTheAnnouncedBytes()
        {
            byte[] received = null;
            // The finished callback receives the data stream positioned at the payload, and the
            // remaining bytes are copied out.
            var upload = new SdoUpload(0x100A00, (exchange, dataStream) =>
            {
                var bytes = new MemoryStream();
                dataStream.MoveBytesTo(bytes, (int) (dataStream.Length - dataStream.Position));
                received = bytes.ToArray();
            });
            var requests = new List<byte[]>();

            requests.Add(Request(upload));
            // 0x41 announces a segmented upload whose size, 10, is in the last four bytes.
            Reply(upload, 0x41, 0x0A, 0x10, 0x00, 10, 0, 0, 0);
            requests.Add(Request(upload));
            // 0x00 means toggle 0, seven data bytes and more to follow.
            Reply(upload, 0x00, 1, 2, 3, 4, 5, 6, 7);
            requests.Add(Request(upload));
            // 0x19 means toggle 1, four unused bytes and the last segment, so 8, 9 and 10 complete
            // the ten announced bytes.
            Reply(upload, 0x19, 8, 9, 10, 0, 0, 0, 0);

            Assert.Equal(new byte[] { 0x40, 0x0A, 0x10, 0x00, 0, 0, 0, 0 }, requests[0]);
            Assert.Equal(new byte[] { 0x60, 0, 0, 0, 0, 0, 0, 0 }, requests[1]);
            // Segment requests alternate the toggle bit, first 0x60, then 0x70.
            Assert.Equal(new byte[] { 0x70, 0, 0, 0, 0, 0, 0, 0 }, requests[2]);
            Assert.True(upload.DidSucceed);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, received);
        }

        /// <summary>
        /// Both directions use 0x200002 with ten bytes, which a download sends in segments.
        /// </summary>
        private static IMessageExchange Transfer(bool download, List<bool> finished)
        {
            MessageExchangedFinishedDelegate done = (exchange, dataStream) => finished.Add(exchange.DidSucceed);
            if (!download)
                return new SdoUpload(0x200002, done);
            var value = new MemoryDataStream(true);
            for (byte i = 1; i <= 10; i++)
                value.WriteUInt8(i);
            return new SdoDownload(0x200002, done, value);
        }

        /// <summary>
        /// Arguments: direction, abort code, whether the abort follows the initiate reply, and
        /// whether a restart is expected. Per the rows, 0x05030000 restarts in the initiate phase
        /// and 0x05040000 in the segment phase, 0x05040001 restarts only in the segment phase, and
        /// 0x08000000 fails.
        /// </summary>
        [Theory]
        [InlineData(false, 0x05030000u, false, true)]
        [InlineData(false, 0x05040000u, true, true)]
        [InlineData(false, 0x05040001u, true, true)]
        [InlineData(false, 0x05040001u, false, false)]
        [InlineData(false, 0x08000000u, true, false)]
        [InlineData(true, 0x05030000u, false, true)]
        [InlineData(true, 0x05040000u, true, true)]
        [InlineData(true, 0x05040001u, true, true)]
        [InlineData(true, 0x05040001u, false, false)]
        [InlineData(true, 0x08000000u, true, false)]
        public void AbortCodeRestartsOrFailsTheTransfer(bool download, uint abortCode, bool segmentPhase, bool restarts)
        {
            var finished = new List<bool>();
            IMessageExchange transfer = Transfer(download, finished);
            Request(transfer);
            if (segmentPhase)
            {
                // 0x60 answers an initiate download and 0x41 a segmented initiate upload, which
                // moves both into the segment phase.
                Reply(transfer, (byte) (download ? 0x60 : 0x41), 0x00, 0x20, 0x02, 10, 0, 0, 0);
                Request(transfer);
            }
            // Abort frame 0x80, with the code little-endian in bytes 4 to 7.
            Reply(transfer, 0x80, 0x00, 0x20, 0x02, (byte) abortCode, (byte) (abortCode >> 8), (byte) (abortCode >> 16), (byte) (abortCode >> 24));

            if (restarts)
            {
                Assert.Empty(finished);
                // A restart sends the initiate frame again: 0x21 for a segmented download with
                // size, or 0x40 for an upload.
                Assert.Equal(download ? 0x21 : 0x40, Request(transfer)[0]);
            }
            else
            {
                // A failing abort finishes the exchange once, with DidSucceed false.
                Assert.Equal(new[] { false }, finished);
            }
        }

        /// <summary>
        /// Length 4 fits an expedited download, while length 7 needs segments. The last row aborts
        /// locally before any reply.
        /// </summary>
        [Theory]
        [InlineData(4, false)]
        [InlineData(7, false)]
        [InlineData(4, true)]
        public void RepeatedOrLateReplyLeavesTheDownloadAsItIs(int length, bool abortedLocally)
        {
            var finished = new List<bool>();
            var value = new MemoryDataStream(true);
            for (int i = 0; i < length; i++)
                value.WriteUInt8(1);
            var download = new SdoDownload(0x200002, (exchange, dataStream) => finished.Add(exchange.DidSucceed), value);
            Request(download);
            if (abortedLocally)
                download.Abort();
            else
                Reply(download, 0x60, 0x00, 0x20, 0x02, 0, 0, 0, 0);
            // For length 4, the first 0x60 finished the expedited download, so this reply is a
            // repeat. For length 7, the first 0x60 moved the download to segments, and this 0x60
            // is no segment reply.
            Request(download);
            if (abortedLocally)
                Reply(download, 0x80, 0x00, 0x20, 0x02, 0x00, 0x00, 0x04, 0x05);
            else
                Reply(download, 0x60, 0x00, 0x20, 0x02, 0, 0, 0, 0);

            // The callback fires at most once and never after a local abort, while IsFinished
            // depends only on the length.
            Assert.Equal(length <= 4 && !abortedLocally ? new[] { true } : new bool[0], finished);
            Assert.Equal(length <= 4, download.IsFinished);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SegmentReplyWithTheWrongToggleBitIsIgnored(bool download)
        {
            var finished = new List<bool>();
            IMessageExchange transfer = Transfer(download, finished);
            Request(transfer);
            Reply(transfer, (byte) (download ? 0x60 : 0x41), 0x00, 0x20, 0x02, 10, 0, 0, 0);
            byte[] segmentRequest = Request(transfer);
            // 0x30 and 0x10 carry toggle 1 where the first segment reply needs toggle 0, so the
            // exchange stays open and sends the same segment request again.
            Reply(transfer, (byte) (download ? 0x30 : 0x10), 1, 2, 3, 4, 5, 6, 7);

            Assert.False(transfer.IsFinished);
            Assert.Equal(segmentRequest, Request(transfer));
        }

        /// <summary>
        /// 0x00 brings seven bytes with more to follow, exceeding the 5 announced, and 0x09 is a
        /// last segment of three bytes, short of 5.
        /// </summary>
        [Theory]
        [InlineData(0x00)]
        [InlineData(0x09)]
        public void SegmentedUploadOfAnotherSizeThanAnnouncedFails(byte segmentControl)
        {
            var finished = new List<bool>();
            IMessageExchange transfer = Transfer(false, finished);
            Request(transfer);
            Reply(transfer, 0x41, 0x00, 0x20, 0x02, 5, 0, 0, 0);
            Request(transfer);
            Reply(transfer, segmentControl, 1, 2, 3, 4, 5, 6, 7);

            Assert.Equal(new[] { false }, finished);
        }
    }
}
