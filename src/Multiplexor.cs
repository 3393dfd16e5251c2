/*
 * Holds an object-dictionary address, a 16-bit index plus an 8-bit subindex. It converts between a
 * packed 24-bit number and the three bytes the address occupies in an SDO frame. Instances compare
 * equal when both parts match, which is how the SDO exchanges match replies to their own entry.
 */
using System;
using Obtanix.Utility;

namespace Obtanix.CanOpen
{
    class Multiplexor
    {
        ushort _index;
        byte _subIndex;

        public Multiplexor(uint value)
        {
            // Only 24 bits fit: 0x102301 gives index 0x1023 and subindex 0x01, while 0x01000000 or
            // larger throws.
            if (value > 0x00FFFFFF)
                throw new ArgumentOutOfRangeException("Invalid multiplexor value");

            _index = (ushort) (value >> 8);
            _subIndex = (byte) value;
        }

        public Multiplexor(DataStream dataStream)
        {
            // Reads index then subindex, the order WriteTo writes them.
            _index = dataStream.ReadUInt16();
            _subIndex = dataStream.ReadUInt8();
        }

        public void WriteTo(DataStream dataStream)
        {
            dataStream.WriteUInt16(_index);
            dataStream.WriteUInt8(_subIndex);
        }

        public override string ToString()
        {
            return string.Format("Index: {0:X4}h; SubIndex: {1:X2}h", _index, _subIndex);
        }

        public override bool Equals(object obj)
        {
            Multiplexor multiplexor = obj as Multiplexor;
            if (multiplexor == null)
                return false;
            return _index == multiplexor._index && _subIndex == multiplexor._subIndex;
        }

        public override int GetHashCode()
        {
            return (_index << 8) & _subIndex;
        }
    }
}
