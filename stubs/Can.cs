// Stand-in for the maker's Obtanix.Can types: CAN identifiers, received frames and the channel interface.
namespace Obtanix.Can
{
    public class CanIdentifier
    {
        public enum SizeEnum
        {
            Standard,
            Extended
        }

        private readonly SizeEnum _size;

        public CanIdentifier(SizeEnum size, uint value)
        {
            _size = size;
            Value = value;
        }

        public uint Value { get; private set; }

        public override bool Equals(object obj)
        {
            CanIdentifier other = obj as CanIdentifier;
            return other != null && other._size == _size && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return (int) Value ^ ((int) _size << 30);
        }
    }

    public class ReceivedFrameInfo
    {
        public ReceivedFrameInfo(CanIdentifier identifier, byte[] data)
        {
            Identifier = identifier;
            Data = data;
        }

        public CanIdentifier Identifier { get; private set; }
        public byte[] Data { get; private set; }
    }

    public delegate void CanMessageReceivedDelegate(ICanChannel channel, ReceivedFrameInfo frameInfo);

    public interface ICanChannel
    {
        event CanMessageReceivedDelegate MessageReceived;
        void Send(CanIdentifier identifier, byte[] data);
        void ReceiveFilterAllow(uint identifier, uint mask, bool extended);
    }
}
