// Stand-in for the maker's Obtanix.Utility data streams: reads and writes integers and text on a stream.
using System;
using System.IO;
using System.Text;

namespace Obtanix.Utility
{
    public class DataStream
    {
        private readonly Stream _stream;
        private readonly bool _littleEndian;

        public DataStream(Stream stream, bool littleEndian, bool ownsStream)
        {
            _stream = stream;
            _littleEndian = littleEndian;
        }

        public Stream EncodedStream { get { return _stream; } }

        public long Position
        {
            get { return _stream.Position; }
            set { _stream.Position = value; }
        }

        public long Length { get { return _stream.Length; } }

        public void SetLength(long length)
        {
            _stream.SetLength(length);
        }

        public byte ReadUInt8() { return ReadBytes(1)[0]; }
        public ushort ReadUInt16() { return (ushort) ReadNumber(2); }
        public uint ReadUInt32() { return (uint) ReadNumber(4); }
        public int ReadInt32() { return (int) ReadNumber(4); }

        public void WriteUInt8(byte value) { _stream.WriteByte(value); }
        public void WriteUInt16(ushort value) { WriteNumber(value, 2); }
        public void WriteUInt32(uint value) { WriteNumber(value, 4); }
        public void WriteInt32(int value) { WriteNumber((uint) value, 4); }

        public void MoveBytesTo(Stream target, int count)
        {
            byte[] bytes = ReadBytes(count);
            target.Write(bytes, 0, count);
        }

        /// <summary>
        /// Reads the rest of the stream up to the first zero byte; bytes the encoding can't decode
        /// throw FormatException.
        /// </summary>
        public string ReadString(Encoding encoding)
        {
            byte[] bytes = ReadBytes((int) (Length - Position));
            int end = Array.IndexOf(bytes, (byte) 0);
            Encoding strict = Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            try
            {
                return strict.GetString(bytes, 0, end < 0 ? bytes.Length : end);
            }
            catch (DecoderFallbackException e)
            {
                throw new FormatException("Text can't be decoded", e);
            }
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            if (_stream.Read(bytes, 0, count) != count)
                throw new FormatException("Read past the end of the stream");
            return bytes;
        }

        private uint ReadNumber(int byteCount)
        {
            byte[] bytes = ReadBytes(byteCount);
            uint value = 0;
            for (int i = 0; i < byteCount; i++)
                value = (value << 8) | bytes[_littleEndian ? byteCount - 1 - i : i];
            return value;
        }

        private void WriteNumber(uint value, int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
                bytes[_littleEndian ? i : byteCount - 1 - i] = (byte) (value >> (8 * i));
            _stream.Write(bytes, 0, byteCount);
        }
    }

    public class MemoryDataStream : DataStream
    {
        public MemoryDataStream(bool littleEndian) : this(littleEndian, true)
        {
        }

        public MemoryDataStream(bool littleEndian, bool ownsStream) : base(new MemoryStream(), littleEndian, ownsStream)
        {
        }

        public MemoryDataStream(int capacity, bool littleEndian) : base(new MemoryStream(capacity), littleEndian, true)
        {
        }

        public MemoryDataStream(byte[] data, bool littleEndian, bool ownsStream) : base(new MemoryStream(data), littleEndian, ownsStream)
        {
        }

        public byte[] EncodedData { get { return ((MemoryStream) EncodedStream).ToArray(); } }
    }
}
