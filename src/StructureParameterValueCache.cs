/*
 * Carries a structure parameter's reads and writes to the device as SDO transfers addressed by the
 * descriptor's CANopen multiplexor. The base cache calls BeginRead, BeginWrite, IsAborted and
 * AbortOperation, and each exchange begun here is sent on the owning session's current connection.
 * Each completion callback decodes the returned data and passes the success flag and value back
 * through FinishRead or FinishWrite.
 */
#region Using Directives

using System;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

#endregion

namespace Obtanix.CanOpen
{
    internal class StructureParameterValueCache :
        DataAccess.StructureParameterValueCache<IMessageExchange>
    {
        public StructureParameterValueCache(ISession session, StructureParameterDescriptor descriptor)
            : base(session, descriptor)
        {
            // Rejecting a descriptor without a multiplexor here is what lets the Begin methods
            // take its Value without a further check.
            if (!descriptor.Communication.CANopenMultiplexor.HasValue)
                throw new ArgumentException("Parameter can't be created because descriptor doesn't include " +
                                            "CANopen multiplexor value");
        }

        protected override IMessageExchange BeginWrite(TextValue value, int priority)
        {
            MemoryDataStream toWrite = new MemoryDataStream(true, false);

            DataType.WriteValueToStream(value, toWrite);
            // Rewinding after serialising makes the download send the stream from its first byte.
            toWrite.Position = 0;

            SdoDownload download = new SdoDownload(Communication.CANopenMultiplexor.Value,
                                                   WriteOperationFinished,
                                                   toWrite);

            Connection.Send(download, priority);

            return download;
        }

        protected override IMessageExchange BeginRead(int priority)
        {
            SdoUpload upload = new SdoUpload(Communication.CANopenMultiplexor.Value,
                                             ReadFinished);

            Connection.Send(upload, priority);
            return upload;
        }

        protected override bool IsAborted(IMessageExchange operation)
        {
            return operation.Aborted;
        }

        protected override void AbortOperation(IMessageExchange operation)
        {
            Connection.Abort(operation);
        }

        private void ReadFinished(IMessageExchange read, DataStream dataStream)
        {
            // A failed exchange reports a null value instead of decoding the stream.
            var value = read.DidSucceed ? ValueFromStream(dataStream) : null;
            FinishRead(read, read.DidSucceed, value);
        }

        private void WriteOperationFinished(IMessageExchange write, DataStream writtenValue)
        {
            var value = write.DidSucceed ? ValueFromStream(writtenValue) : null;
            FinishWrite(write, write.DidSucceed, value);
        }

        /// <summary>
        /// The connection is looked up on each use, so operations begun after a reconnect go to the
        /// new connection; the session must be this namespace's Session type for the cast to
        /// succeed.
        /// </summary>
        private Connection Connection { get { return ((Session) Session).Connection; }}
    }
}
