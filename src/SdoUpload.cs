/*
 * Runs one SDO upload, reading a remote object-dictionary entry as a state machine driven by
 * alternating request writes and reply reads. An initiate request names the entry. The reply
 * either carries the data expedited, handed on at once, or opens a segmented transfer. In that
 * case, segment requests with an alternating toggle bit collect up to seven bytes each into a
 * memory stream. Finished receives a stream over the data on success or null on failure, and some
 * abort codes restart from the initiate request.
 */
using Obtanix.DataAccess;
using Obtanix.Utility;
using System;
using System.Diagnostics;
using System.IO;
using Obtanix.Can;

namespace Obtanix.CanOpen
{
    internal class SdoUpload : IMessageExchange
    {
        enum Status
        {
            PendingInitial,
            PendingSegment,
            Succeeded,
            Failed,
            Aborted
        }

        const uint AbortCodeToggleBitNotAlternated = 0x05030000;
        const uint ToggleBitMask = 0x10;
        private DataAccess.MessageExchangedFinishedDelegate _finished;
        const uint AbortCodeSdoProtocolTimeOut = 0x05040000;
        const uint AbortCodeInvalidCommand = 0x05040001;

        Status _status;
        readonly Multiplexor _multiplexor;
        /// <summary>
        /// Created on the first accepted segment and dropped on success, failure, abort or restart.
        /// </summary>
        Stream _accumulatedData;
        /// <summary>
        /// Bytes still awaited when the initiate reply indicated a size; _sized records whether it
        /// did.
        /// </summary>
        uint _expectedDataSize; 
		bool _sized;

        public SdoUpload(uint multiplexor, MessageExchangedFinishedDelegate finished)
        {
            _multiplexor = new Multiplexor(multiplexor);
            _finished = finished;
        }

        public void WriteRequestTo(DataStream dataStream)
        {
            switch (_status)
            {
                case Status.PendingInitial:
                    // Initiate upload request: command 0x40, the multiplexor, and four zero bytes.
                    dataStream.WriteUInt8(0x40);
                    _multiplexor.WriteTo(dataStream);
                    dataStream.WriteUInt32(0);
                    break;

                case Status.PendingSegment:
                    // Segment upload request: command 0x60 plus the toggle bit, padded with seven
                    // zero bytes.
                    uint control = 0x60;
                    if (_toggleBitSet)
                        control |= ToggleBitMask;
                    dataStream.WriteUInt8((byte) control);
                    dataStream.WriteUInt8(0);
                    dataStream.WriteUInt16(0);
                    dataStream.WriteUInt32(0);
                    break;
            }
        }

        public void ReadReplyFrom(DataStream dataStream)
        {
            if (IsFinished)
                return;

            try
            {
                byte control = dataStream.ReadUInt8();
                // The top three bits carry the server command: 0x40 answers the initiate request,
                // 0x00 is a segment, and 0x80 is an abort. Any other code is traced and ignored.
                uint commandSpecifier = (uint) (control & 0xE0);
                switch (commandSpecifier)
                {
                    case 0x40:
                        ReadInitialReply(control, dataStream);
                        break;
                    case 0x00:
                        ReadSegmentReply(control, dataStream);
                        break;
                    case 0x80:
                        ReadAbort(dataStream);
                        break;
                    default:
                        Trace.WriteLine(string.Format("Sdo reply has unexpected command code {0:X2}h", commandSpecifier));
                        break;
                }
            }
            catch (FormatException)
            {
                IndicateFailure();
            }
        }

        public event DataAccess.MessageExchangedFinishedDelegate Finished
        {
            add { _finished += value; }
            remove { _finished -= value; }
        }

        public bool IsFinished
        {
            get { return _status != Status.PendingInitial && _status != Status.PendingSegment; }
        }

        public void Abort()
        {
            // Abort discards the collected data and marks the upload final without calling
            // Finished.
            _accumulatedData = null;
            _status = Status.Aborted;
        }

        public bool Aborted
        {
            get { return _status == Status.Aborted; }
        }

        public bool IsLarge
        {
            get { return false; }
        }

        public bool DidSucceed
        {
            get { return _status == Status.Succeeded; }
        }

        public override string ToString()
        {
            return string.Format("{0} {1} succeeded:{2}", GetType().Name, _multiplexor, DidSucceed);
        }

        /// <summary>
        /// True at the start and after a restart; the initiate reply clears it, so the first
        /// segment request goes out with the toggle bit clear.
        /// </summary>
        bool _toggleBitSet = true;

        void ReadInitialReply(uint control, DataStream dataStream)
        {
            if (_status != Status.PendingInitial)
                return;

            Multiplexor multiplexor = new Multiplexor(dataStream);
            if (!multiplexor.Equals(_multiplexor))
            {
                // A reply for another entry still has its four data bytes consumed before
                // returning.
                dataStream.ReadUInt32();
                return;
            }

            // Bit 1 marks an expedited reply. The stream, now positioned at the data bytes, goes
            // straight to Finished for the consumer to read from there.
            bool expedited = (control & 2) == 2;
            if (expedited)
            {
                _status = Status.Succeeded;
                _finished(this, dataStream);
                return;
            }
            // Bit 0 says whether the four bytes that follow give the total size.
            _sized = (control & 1) == 1;
            _expectedDataSize = dataStream.ReadUInt32();
            _toggleBitSet = false;
            _status = Status.PendingSegment;
            _accumulatedData = null;
        }

        void ReadSegmentReply(uint control, DataStream dataStream)
        {
            if (_status != Status.PendingSegment)
                return;
            bool toggleBitSet = (control & ToggleBitMask) == ToggleBitMask;
            if (_toggleBitSet != toggleBitSet)
                return;
            if (_accumulatedData == null)
                _accumulatedData = new MemoryStream();

            // Bits 1–3 count unused bytes, so the segment holds 7 minus that. For a sized 10-byte
            // upload, a first segment with n = 0 carries 7 bytes and leaves 3. A second with
            // control 0x19 has n = 4, carries 3, sets bit 0 and completes.
            uint unusedDataBytes = (control & 14) >> 1;
            uint segmentBytes = 7 - unusedDataBytes;
            // Without an indicated size, the expected count becomes this segment's length, so both
            // the overflow check and the remaining-bytes check pass.
            if (!_sized)
                _expectedDataSize = segmentBytes;
            if (segmentBytes > _expectedDataSize)
            {
                Trace.WriteLine("Error: Segment upload reply includes more data than specified in initial reply.");
                IndicateFailure();
                return;
            }
            dataStream.MoveBytesTo(_accumulatedData, (int)segmentBytes);
            _expectedDataSize -= segmentBytes;

            // Bit 0 marks the last segment, which is accepted only when no expected bytes remain.
            bool completeSegmentTransfer = (control & 0x1) == 0x1;
            if (completeSegmentTransfer)
            {
                if (_expectedDataSize > 0)
                {
                    Trace.WriteLine("Error: Segment upload reply with Completed flag set " +
                                   "before all expected bytes received.");
                    IndicateFailure();
                    return;
                }
                _status = Status.Succeeded;
                // The collected data is rewound before being wrapped and reported, and the
                // reference is dropped afterward.
                _accumulatedData.Position = 0;
                _finished(this, new DataStream(_accumulatedData, true, false));
                _accumulatedData = null;
            }
            else
                _toggleBitSet = !_toggleBitSet;
        }

        void ReadAbort(DataStream dataStream)
        {
            Multiplexor multiplexor = new Multiplexor(dataStream);
            uint abortCode = dataStream.ReadUInt32();
            if (!multiplexor.Equals(_multiplexor))
                return;

            switch (abortCode)
            {
                case AbortCodeToggleBitNotAlternated:
                case AbortCodeSdoProtocolTimeOut:
                    ReStart();
                    break;
                default:
                    // Invalid command restarts only during the segment phase; in the initiate
                    // phase it fails the upload.
                    if (_status == Status.PendingSegment && abortCode == AbortCodeInvalidCommand)
                    {
                        ReStart();
                        break;
                    }

                    IndicateFailure();
                    break;
            }
        }

        void ReStart()
        {
            // Clears all collected state so the next request written is the initiate request.
            _status = Status.PendingInitial;
            _accumulatedData = null;
            _toggleBitSet = true;
            _expectedDataSize = 0;
        }

        public byte[] RequestAsByteArray()
        {
            MemoryStream memoryStream = new MemoryStream();
            DataStream dataStream = new DataStream(memoryStream, false, true);
            WriteRequestTo(dataStream);
            return memoryStream.ToArray();
        }

        void IndicateFailure()
        {
            _accumulatedData = null;
            _status = Status.Failed;
            // Finished receives null when the upload fails.
            _finished(this, null);
        }
    }
}
