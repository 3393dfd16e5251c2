// Stand-in for the CAN adapter and cable: channels on one bus, with frames handed on by one delivery thread in the order sent.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Obtanix.Can
{
    public class VirtualCanBus
    {
        private readonly List<Channel> _channels = new List<Channel>();
        private readonly BlockingCollection<KeyValuePair<Channel, ReceivedFrameInfo>> _frames =
            new BlockingCollection<KeyValuePair<Channel, ReceivedFrameInfo>>();

        public VirtualCanBus()
        {
            new Thread(Deliver) { IsBackground = true, Name = "VirtualCanBus" }.Start();
        }

        public ICanChannel CreateChannel()
        {
            var channel = new Channel(this);
            lock (_channels)
                _channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// Frames reach the channels strictly in the order they were sent; on a real CAN bus, among
        /// frames contending at the same time the lowest identifier wins arbitration and goes
        /// first.
        /// </summary>
        private void Deliver()
        {
            foreach (var frame in _frames.GetConsumingEnumerable())
            {
                Channel[] channels;
                lock (_channels)
                    channels = _channels.ToArray();
                foreach (Channel channel in channels)
                {
                    if (channel != frame.Key)
                        channel.Receive(frame.Value);
                }
            }
        }

        private class Channel : ICanChannel
        {
            private readonly VirtualCanBus _bus;
            private readonly List<KeyValuePair<uint, uint>> _filters = new List<KeyValuePair<uint, uint>>();

            public Channel(VirtualCanBus bus)
            {
                _bus = bus;
            }

            public event CanMessageReceivedDelegate MessageReceived;

            public void Send(CanIdentifier identifier, byte[] data)
            {
                _bus._frames.Add(new KeyValuePair<Channel, ReceivedFrameInfo>(this, new ReceivedFrameInfo(identifier, (byte[]) data.Clone())));
            }

            public void ReceiveFilterAllow(uint identifier, uint mask, bool extended)
            {
                lock (_filters)
                    _filters.Add(new KeyValuePair<uint, uint>(identifier, mask));
            }

            public void Receive(ReceivedFrameInfo frame)
            {
                lock (_filters)
                {
                    if (_filters.Count > 0 && !_filters.Exists(filter => (frame.Identifier.Value & filter.Value) == (filter.Key & filter.Value)))
                        return;
                }
                CanMessageReceivedDelegate handler = MessageReceived;
                if (handler != null)
                    handler(this, frame);
            }
        }
    }
}
