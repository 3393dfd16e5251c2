// Stand-in for the maker's Obtanix.Sid types: text values, application identifiers and SID documents.
using System;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    public class TextValue
    {
        public TextValue(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }

        public override bool Equals(object obj)
        {
            TextValue other = obj as TextValue;
            return other != null && other.Text == Text;
        }

        public override int GetHashCode()
        {
            return Text == null ? 0 : Text.GetHashCode();
        }
    }

    /// <summary>
    /// Names a SID file: the name followed by its extension.
    /// </summary>
    public class ApplicationIdentifier
    {
        private readonly string _name;
        private readonly string _extension;

        public ApplicationIdentifier(string name, string extension)
        {
            _name = name;
            _extension = extension;
        }

        public override string ToString()
        {
            return _name + _extension;
        }

        public override bool Equals(object obj)
        {
            ApplicationIdentifier other = obj as ApplicationIdentifier;
            return other != null && other._name == _name && other._extension == _extension;
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }

    public interface ISidDocument : IDisposable
    {
        ApplicationIdentifier Identifier { get; }
        bool SupportsSecurity { get; }
        SecurityDescriptor SecurityDescriptor { get; }
    }

    /// <summary>
    /// A SID document the host has found for a device; it supports security when it has a
    /// security descriptor.
    /// </summary>
    public class SidDocument : ISidDocument
    {
        public SidDocument(ApplicationIdentifier identifier, SecurityDescriptor securityDescriptor)
        {
            Identifier = identifier;
            SecurityDescriptor = securityDescriptor;
        }

        public ApplicationIdentifier Identifier { get; private set; }
        public SecurityDescriptor SecurityDescriptor { get; private set; }
        public bool SupportsSecurity { get { return SecurityDescriptor != null; } }

        public void Dispose()
        {
        }
    }

    public class NullSidDocument : SidDocument
    {
        public NullSidDocument(ApplicationIdentifier identifier) : base(identifier, null)
        {
        }
    }
}
