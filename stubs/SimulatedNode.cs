// Stand-in for a CANopen device on the bus: an object dictionary, a heartbeat and an SDO server as CiA 301 gives it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Obtanix.Can
{
    public class SimulatedNode
    {
        private const uint AbortToggleBitNotAlternated = 0x05030000;
        private const uint AbortInvalidCommand = 0x05040001;
        private const uint AbortObjectDoesNotExist = 0x06020000;

        private readonly ICanChannel _channel;
        private readonly uint _nodeId;
        private uint _multiplexor;
        private byte[] _uploadData;
        private int _uploadOffset;
        private MemoryStream _downloadData;
        private byte _toggle;

        public SimulatedNode(ICanChannel channel, uint nodeId)
        {
            _channel = channel;
            _nodeId = nodeId;
            Entries = new ConcurrentDictionary<uint, byte[]>();
            _channel.MessageReceived += MessageReceived;
        }

        /// <summary>
        /// Keyed by index and sub-index as one 24-bit value: 0x101801 is index 0x1018, sub-index 1.
        /// </summary>
        public IDictionary<uint, byte[]> Entries { get; private set; }

        /// <summary>
        /// While true the node answers nothing, as if taken off the bus.
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// Sends one heartbeat, only when called; a CiA 301 device sends heartbeats by itself at
        /// the producer heartbeat time set in object 0x1017.
        /// </summary>
        public void SendHeartbeat(byte state)
        {
            _channel.Send(new CanIdentifier(CanIdentifier.SizeEnum.Standard, 0x700 + _nodeId), new[] { state });
        }

        private void MessageReceived(ICanChannel channel, ReceivedFrameInfo frame)
        {
            // NMT commands on identifier 0 are ignored, so this node answers SDO requests whatever
            // NMT sends; a CiA 301 device in the Stopped state has no SDO service.
            if (Silent || frame.Identifier.Value != 0x600 + _nodeId || frame.Data.Length < 8)
                return;
            byte[] request = frame.Data;
            byte control = request[0];
            switch (control & 0xE0)
            {
                case 0x40:
                    InitiateUpload(MultiplexorOf(request));
                    break;
                case 0x60:
                    UploadSegment(control);
                    break;
                case 0x20:
                    InitiateDownload(control, MultiplexorOf(request), request);
                    break;
                case 0x00:
                    DownloadSegment(control, request);
                    break;
                case 0x80:
                    _uploadData = null;
                    _downloadData = null;
                    break;
                default:
                    Reply(0x80, _multiplexor, BitConverter.GetBytes(AbortInvalidCommand));
                    break;
            }
        }

        private void InitiateUpload(uint multiplexor)
        {
            _multiplexor = multiplexor;
            _uploadData = null;
            byte[] data;
            if (!Entries.TryGetValue(multiplexor, out data))
            {
                Reply(0x80, multiplexor, BitConverter.GetBytes(AbortObjectDoesNotExist));
                return;
            }
            if (data.Length <= 4)
            {
                Reply((byte) (0x43 | ((4 - data.Length) << 2)), multiplexor, data);
                return;
            }
            _uploadData = data;
            _uploadOffset = 0;
            _toggle = 0;
            Reply(0x41, multiplexor, BitConverter.GetBytes((uint) data.Length));
        }

        private void UploadSegment(byte control)
        {
            if (!SegmentAccepted(_uploadData != null, control))
                return;
            int count = Math.Min(7, _uploadData.Length - _uploadOffset);
            byte[] reply = new byte[8];
            Array.Copy(_uploadData, _uploadOffset, reply, 1, count);
            _uploadOffset += count;
            bool last = _uploadOffset == _uploadData.Length;
            reply[0] = (byte) (_toggle | ((7 - count) << 1) | (last ? 1 : 0));
            _toggle ^= 0x10;
            if (last)
                _uploadData = null;
            _channel.Send(ReplyIdentifier, reply);
        }

        private void InitiateDownload(byte control, uint multiplexor, byte[] request)
        {
            _multiplexor = multiplexor;
            _downloadData = null;
            // Any entry that exists can be both read and written here; in a CiA 301 object
            // dictionary entries have access types, and a write to a read-only entry is answered
            // with abort 0x06010002.
            if (!Entries.ContainsKey(multiplexor))
            {
                Reply(0x80, multiplexor, BitConverter.GetBytes(AbortObjectDoesNotExist));
                return;
            }
            if ((control & 0x02) != 0)
            {
                int count = (control & 0x01) != 0 ? 4 - ((control >> 2) & 0x03) : 4;
                byte[] data = new byte[count];
                Array.Copy(request, 4, data, 0, count);
                Entries[multiplexor] = data;
            }
            else
            {
                _downloadData = new MemoryStream();
                _toggle = 0;
            }
            Reply(0x60, multiplexor, new byte[0]);
        }

        private void DownloadSegment(byte control, byte[] request)
        {
            if (!SegmentAccepted(_downloadData != null, control))
                return;
            _downloadData.Write(request, 1, 7 - ((control >> 1) & 0x07));
            if ((control & 0x01) != 0)
            {
                Entries[_multiplexor] = _downloadData.ToArray();
                _downloadData = null;
            }
            byte[] reply = new byte[8];
            reply[0] = (byte) (0x20 | _toggle);
            _toggle ^= 0x10;
            _channel.Send(ReplyIdentifier, reply);
        }

        /// <summary>
        /// A segment request outside a transfer, or with the wrong toggle bit, is answered with an
        /// abort and ends the transfer.
        /// </summary>
        private bool SegmentAccepted(bool transferring, byte control)
        {
            if (transferring && (control & 0x10) == _toggle)
                return true;
            _uploadData = null;
            _downloadData = null;
            Reply(0x80, _multiplexor, BitConverter.GetBytes(transferring ? AbortToggleBitNotAlternated : AbortInvalidCommand));
            return false;
        }

        private static uint MultiplexorOf(byte[] request)
        {
            return ((uint) request[1] << 8) | ((uint) request[2] << 16) | request[3];
        }

        private CanIdentifier ReplyIdentifier
        {
            get { return new CanIdentifier(CanIdentifier.SizeEnum.Standard, 0x580 + _nodeId); }
        }

        private void Reply(byte control, uint multiplexor, byte[] data)
        {
            byte[] reply = new byte[8];
            reply[0] = control;
            reply[1] = (byte) (multiplexor >> 8);
            reply[2] = (byte) (multiplexor >> 16);
            reply[3] = (byte) multiplexor;
            Array.Copy(data, 0, reply, 4, Math.Min(4, data.Length));
            _channel.Send(ReplyIdentifier, reply);
        }
    }
}
