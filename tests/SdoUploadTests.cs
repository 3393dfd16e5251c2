using System.Collections.Generic;
using System.IO;
using Obtanix.DataAccess;
using Obtanix.Utility;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class SdoUploadTests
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
            var upload = new SdoUpload(0x100A00, (exchange, dataStream) =>
            {
                var bytes = new MemoryStream();
                dataStream.MoveBytesTo(bytes, (int) (dataStream.Length - dataStream.Position));
                received = bytes.ToArray();
            });
            var requests = new List<byte[]>();

            requests.Add(Request(upload));
            Reply(upload, 0x41, 0x0A, 0x10, 0x00, 10, 0, 0, 0);
            requests.Add(Request(upload));
            Reply(upload, 0x00, 1, 2, 3, 4, 5, 6, 7);
            requests.Add(Request(upload));
            Reply(upload, 0x19, 8, 9, 10, 0, 0, 0, 0);

            Assert.Equal(new byte[] { 0x40, 0x0A, 0x10, 0x00, 0, 0, 0, 0 }, requests[0]);
            Assert.Equal(new byte[] { 0x60, 0, 0, 0, 0, 0, 0, 0 }, requests[1]);
            Assert.Equal(new byte[] { 0x70, 0, 0, 0, 0, 0, 0, 0 }, requests[2]);
            Assert.True(upload.DidSucceed);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, received);
        }
    }
}
