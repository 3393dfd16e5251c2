// Stand-in for the maker's Obtanix.Sid.Descriptors: the descriptors a SID file gives, as plain classes the host fills in.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    public class SecurityDescriptor
    {
        public enum ServlinkAuthenticationTypes
        {
            None,
            SecurityLevel
        }

        public ServlinkAuthenticationTypes ServlinkAuthenticationType { get; set; }
    }

    public class CommunicationProperties
    {
        public uint? CANopenMultiplexor { get; set; }
    }

    public interface IDataTypeDescriptor
    {
        void WriteValueToStream(TextValue value, DataStream dataStream);
        TextValue ReadValueFromStream(DataStream dataStream);
    }

    /// <summary>
    /// A 1-, 2- or 4-byte integer shown as decimal text.
    /// </summary>
    public class IntegerDataTypeDescriptor : IDataTypeDescriptor
    {
        private readonly int _byteCount;
        private readonly bool _signed;

        public IntegerDataTypeDescriptor(int byteCount, bool signed)
        {
            _byteCount = byteCount;
            _signed = signed;
        }

        public void WriteValueToStream(TextValue value, DataStream dataStream)
        {
            long number = long.Parse(value.Text, CultureInfo.InvariantCulture);
            switch (_byteCount)
            {
                case 1:
                    dataStream.WriteUInt8((byte) number);
                    break;
                case 2:
                    dataStream.WriteUInt16((ushort) number);
                    break;
                default:
                    dataStream.WriteUInt32((uint) number);
                    break;
            }
        }

        public TextValue ReadValueFromStream(DataStream dataStream)
        {
            long number;
            switch (_byteCount)
            {
                case 1:
                    number = _signed ? (sbyte) dataStream.ReadUInt8() : dataStream.ReadUInt8();
                    break;
                case 2:
                    number = _signed ? (short) dataStream.ReadUInt16() : dataStream.ReadUInt16();
                    break;
                default:
                    number = _signed ? dataStream.ReadInt32() : dataStream.ReadUInt32();
                    break;
            }
            return new TextValue(number.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// ASCII text, read up to the end of the data or its first zero byte.
    /// </summary>
    public class StringDataTypeDescriptor : IDataTypeDescriptor
    {
        public void WriteValueToStream(TextValue value, DataStream dataStream)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value.Text);
            dataStream.EncodedStream.Write(bytes, 0, bytes.Length);
        }

        public TextValue ReadValueFromStream(DataStream dataStream)
        {
            return new TextValue(dataStream.ReadString(Encoding.ASCII));
        }
    }

    public class ParameterName
    {
        public string DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class ParameterDescriptor
    {
        public CommunicationProperties CommunicationProperties { get; set; }
        public IDataTypeDescriptor DataTypeDescriptor { get; set; }
    }

    public class StructureParameterDescriptor
    {
        public CommunicationProperties Communication { get; set; }
        public IDataTypeDescriptor DataTypeDescriptor { get; set; }
    }

    public class LogicManagerDescriptor
    {
        public ParameterName Name { get; set; }
        public int ReadSecurityLevel { get; set; }
        public int WriteSecurityLevel { get; set; }
        public CommunicationProperties CommunicationProperties { get; set; }
        public int TermCount { get; set; }
    }

    public class EventStatusDescriptor
    {
        public class AttributeDescriptor
        {
            public bool IsConstant { get; set; }
            public IDataTypeDescriptor DataTypeDescriptor { get; set; }
        }

        public class CommandDescriptor
        {
            public bool IsCommandAll { get; set; }
            public IDataTypeDescriptor DataTypeDescriptor { get; set; }
            public TextValue InvokeValue { get; set; }
        }

        public ParameterName Name { get; set; }
        /// <summary>
        /// Where the event list is read.
        /// </summary>
        public CommunicationProperties CommunicationProperties { get; set; }
        public CommunicationProperties StateCommunicationProperties { get; set; }
        public CommunicationProperties CommandCommunicationProperties { get; set; }
        public CommunicationProperties SelectorCommunicationProperties { get; set; }
        public bool IsSelectionSupported { get; set; }
        public IList<AttributeDescriptor> Attributes { get; set; }
    }
}
