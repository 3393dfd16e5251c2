/*
 * Runs one SDO download, writing a value to a remote object-dictionary entry as a state machine
 * driven by alternating request writes and reply reads. Values of up to four bytes go in one
 * expedited initiate request. Longer values send their length first, then seven-byte segments with
 * an alternating toggle bit. The value stream's position after the last written request tells the
 * reply handlers whether all bytes went out, so a request must be written before its reply is
 * read. Finished receives the rewound value on success or null on failure.
 */
using Obtanix.DataAccess;
using Obtanix.Utility;
using System;
using System.Diagnostics;
using Obtanix.Can;

namespace Obtanix.CanOpen
{
    internal class SdoDownload : IMessageExchange
    {
        enum Status
        {
            PendingInitial,
            PendingSegment,
            Succeeded,
            Aborted,
            Failed,
        }

        /// <summary>
        /// Abort codes: toggle-bit error and protocol timeout restart the transfer, invalid command
        /// restarts it only in the segment phase, and any other code fails it.
        /// </summary>
        const uint AbortCodeToggleBitNotAlternated = 0x05030000;
        const uint ToggleBitMask = 0x10;
        private MessageExchangedFinishedDelegate _finished;
        const uint AbortCodeSdoProtocolTimeOut = 0x05040000;
        const uint AbortCodeInvalidCommand = 0x05040001;

        Multiplexor _multiplexor;
        Status _status;
        bool _toggleBitSet;
        /// <summary>
        /// Value-stream offset of the current segment, so writing the same segment again sends the
        /// same bytes.
        /// </summary>
        long _segmentStart;
        readonly DataStream _value;

        public SdoDownload(uint multiplexor, MessageExchangedFinishedDelegate finished, DataStream value)
        {
            _multiplexor = new Multiplexor(multiplexor);
            _finished = finished;
            _value = value;
        }

        public void WriteRequestTo(DataStream dataStream)
        {
            switch (_status)
            {
                case Status.PendingInitial:
                    WriteInitialRequest(dataStream);
                    break;

                case Status.PendingSegment:
                    WriteSegmentRequest(dataStream);
                    break;
            }
        }

        public void ReadReplyFrom(DataStream dataStream)
        {
            if (IsFinished)
                return;

            try
            {
                uint control = dataStream.ReadUInt8();
                // The top three bits carry the server command: 0x60 answers the initiate request,
                // 0x20 a segment, and 0x80 is an abort. Other codes are traced and leave the state
                // unchanged.
                uint commandCode = control & 0xE0;
                switch (commandCode)
                {
                    case 0x60:
                        ReadInitialReply(dataStream);
                        break;
                    case 0x20:
                        ReadSegmentReply(control, dataStream);
                        break;
                    case 0x80:
                        ReadAbort(dataStream);
                        break;
                    default:
                        Trace.WriteLine(string.Format("Sdo download reply has unexpected command code {0:X2}h",  control));
                        break;
                }
            }
            catch (FormatException)
            {
                // A FormatException while parsing fails the exchange and notifies Finished with
                // null.
                IndicateFailure();
            }
        }

        public event MessageExchangedFinishedDelegate Finished
        {
            add { _finished += value; }
            remove { _finished -= value; }
        }

        public bool IsFinished
        {
            // Succeeded, Aborted and Failed are final, and replies are ignored once one is
            // reached.
            get { return _status != Status.PendingInitial && _status != Status.PendingSegment; }
        }

        public bool DidSucceed
        {
            get { return _status == Status.Succeeded; }
        }

        public void Abort()
        {
            // Marks the download final without calling Finished.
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

        public override string ToString()
        {
            return string.Format("{0} {1} succeeded:{2}", GetType(), _multiplexor, DidSucceed);
        }

        void WriteInitialRequest(DataStream dataStream)
        {
            uint control = 0x20;
            _value.Position = 0;
            // Expedited form: bit 1 marks it expedited, bit 0 marks the size as indicated, and
            // bits 2–3 count unused data bytes. A 2-byte value gives 0x20|0x2|0x1|(2<<2) = 0x2B,
            // then the three multiplexor bytes and the two data bytes.
            if (_value.Length <= 4)
            {
                control |= 0x2;
                control |= 0x1;
                uint unusedDataBytes = (uint) (4 - _value.Length);
                control |= unusedDataBytes << 2;
                dataStream.WriteUInt8((byte) control);
                _multiplexor.WriteTo(dataStream);
                // This leaves _value at its end, which ReadInitialReply reads as all data sent.
                _value.MoveBytesTo(dataStream.EncodedStream, (int)_value.Length);
            }
            else
            {
                // Segmented form: only the size bit is set, and the four bytes after the
                // multiplexor give the total length. _value stays at 0, so the reply switches to
                // segments.
                control |= 0x1;
                dataStream.WriteUInt8((byte) control);
                _multiplexor.WriteTo(dataStream);
                dataStream.WriteUInt32((uint) _value.Length);
            }
        }

        void WriteSegmentRequest(DataStream dataStream)
        {
            uint control = 0;
            if (_toggleBitSet)
                control |= ToggleBitMask;

            // A resent segment carries the same bytes as before.
            _value.Position = _segmentStart;
            // A segment carries up to seven bytes; the last one sets bit 0 and puts its unused
            // byte count in bits 1–3. For a 10-byte value, the first segment is 7 bytes with
            // control 0x00 and the second is 3 bytes with control 0x10|(4<<1)|1 = 0x19.
            uint remainingBytes = (uint) (_value.Length - _value.Position);
            uint segmentBytes = 7;
            if (remainingBytes <= 7)
            {
                segmentBytes = remainingBytes;
                uint unusedDataBytes = 7 - segmentBytes;
                control += unusedDataBytes << 1;
                control |= 0x1;
            }

            dataStream.WriteUInt8((byte) control);
            _value.MoveBytesTo(dataStream.EncodedStream, (int) segmentBytes);
        }

        void ReadInitialReply(DataStream dataStream)
        {
            if (_status != Status.PendingInitial)
                return;

            Multiplexor multiplexor = new Multiplexor(dataStream);
            if (!multiplexor.Equals(_multiplexor))
                return;

            // Position at the end means the expedited request carried everything; otherwise
            // segments start at offset 0 with the toggle bit clear.
            if (_value.Position >= _value.Length)
            {
                _value.Position = 0;
                _status = Status.Succeeded;
                _finished(this, _value);
            }
            else
            {
                _toggleBitSet = false;
                _segmentStart = 0;
                _status = Status.PendingSegment;
            }
        }

        void ReadSegmentReply(uint control, DataStream dataStream)
        {
            bool toggleBitSet = (control & ToggleBitMask) == ToggleBitMask;
            // A reply whose toggle bit differs from the one last sent is ignored, and the state is
            // unchanged.
            if (_toggleBitSet != toggleBitSet)
                return;

            // Position now lies past the acknowledged segment. At the end, the value is rewound
            // and reported; otherwise the next segment starts here with the toggle flipped.
            if (_value.Position >= _value.Length)
            {
                _value.Position = 0;
                _status = Status.Succeeded;
                _finished(this, _value);
            }
            else
            {
                _toggleBitSet = !_toggleBitSet;
                _segmentStart = _value.Position;
                _status = Status.PendingSegment;
            }
        }

        void ReadAbort(DataStream dataStream)
        {
            Multiplexor multiplexor = new Multiplexor(dataStream);
            uint abortCode = dataStream.ReadUInt32();
            // Aborts for another entry are ignored.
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
                    // phase it falls through to failure.
                    if (_status == Status.PendingSegment && abortCode == AbortCodeInvalidCommand)
                    {
                        ReStart();
                        break;
                    }

                    IndicateFailure();
                    break;
            }
        }

        /// <summary>
        /// Writing the request here advances _value, which the reply handlers depend on.
        /// </summary>
        public byte[] RequestAsByteArray()
        {
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            DataStream dataStream = new DataStream(memoryStream, false, true);
            WriteRequestTo(dataStream);
            return memoryStream.ToArray();
        }

        void ReStart()
        {
            _status = Status.PendingInitial;
            // The next request written is the initiate request again; ReadInitialReply resets the
            // toggle and segment offset before segments resume.
            _toggleBitSet = true;
        }

        void IndicateFailure()
        {
            _status = Status.Failed;
            _finished(this, null);
        }
    }
}
