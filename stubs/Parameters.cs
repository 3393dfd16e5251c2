// Stand-in for the maker's Obtanix.DataAccess parameter framework: builders, documents, value caches and the parameters over them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.DataAccess
{
    public interface IParameterBuilder
    {
        IBasicParameter Parameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        IArrayParameter ArrayParameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        IEventStatusParameter EventStatusParameter(EventStatusDescriptor descriptor, ISession session);
        ILogicManagerParameter LogicManagerParameter(LogicManagerDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        StructureParameter StructureParameter(StructureParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        bool IsCompatibleWithSession(ISession session);
    }

    public class ParameterWriteScheduler
    {
    }

    public interface IParameterDocument
    {
        ParameterWriteScheduler ParameterWriteScheduler { get; }
    }

    public class ParameterDocument : IParameterDocument
    {
        private readonly ParameterWriteScheduler _parameterWriteScheduler = new ParameterWriteScheduler();

        public ParameterWriteScheduler ParameterWriteScheduler { get { return _parameterWriteScheduler; } }
    }

    public interface IArrayParameter
    {
    }

    public interface IBasicParameterValueCache
    {
        TextValue Value { get; }
        event Action ValueUpdated;
        void UpdateValue(int priority);
        void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority);
    }

    public abstract class BasicParameterValueCache : IBasicParameterValueCache
    {
        private readonly ParameterDescriptor _descriptor;
        private WriteFinishedDelegate _writeFinished;

        protected BasicParameterValueCache(ISession session, ParameterDescriptor descriptor)
        {
            Session = session;
            _descriptor = descriptor;
        }

        protected BasicParameterValueCache(BasicParameterValueCache other) : this(other.Session, other._descriptor)
        {
        }

        public ISession Session { get; private set; }
        public TextValue Value { get; private set; }
        public event Action ValueUpdated;

        public abstract IBasicParameterValueCache Clone();
        public abstract void UpdateValue(int priority);
        public abstract void AbortReadRequest();
        public abstract bool IsWriting { get; }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            _writeFinished = writeFinished;
            BeginWrite(value, priority);
        }

        protected abstract void BeginWrite(TextValue value, int priority, object writeLock = null);
        protected abstract void AbortWrite();

        protected void UpdateFinished(bool succeeded, DataStream dataStream)
        {
            Value = succeeded ? _descriptor.DataTypeDescriptor.ReadValueFromStream(dataStream) : null;
            SignalValueUpdated();
        }

        protected void WriteOperationFinished(bool succeeded, DataStream writtenValue)
        {
            if (succeeded)
                Value = _descriptor.DataTypeDescriptor.ReadValueFromStream(writtenValue);
            SignalValueUpdated();
            WriteFinishedDelegate writeFinished = _writeFinished;
            _writeFinished = null;
            if (writeFinished != null)
                writeFinished(succeeded);
        }

        private void SignalValueUpdated()
        {
            if (ValueUpdated != null)
                ValueUpdated();
        }
    }

    public interface IBasicParameter
    {
        TextValue Value { get; }
        event Action ValueUpdated;
        void UpdateValue(int priority);
        void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority);
    }

    public class BasicParameter : IBasicParameter
    {
        private readonly IBasicParameterValueCache _cache;

        public BasicParameter(IBasicParameterValueCache cache, ParameterDescriptor descriptor, IParameterDocument paramDocument)
        {
            _cache = cache;
        }

        public TextValue Value { get { return _cache.Value; } }

        public event Action ValueUpdated
        {
            add { _cache.ValueUpdated += value; }
            remove { _cache.ValueUpdated -= value; }
        }

        public void UpdateValue(int priority)
        {
            _cache.UpdateValue(priority);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            _cache.WriteValue(value, writeFinished, priority);
        }
    }

    public interface IUpdateGroup
    {
        void Add(IBasicParameter parameter);
        void Update();
    }

    /// <summary>
    /// Asks each of its parameters for a new value at the group's priority.
    /// </summary>
    public class UpdateGroup : IUpdateGroup
    {
        private readonly List<IBasicParameter> _parameters = new List<IBasicParameter>();
        private readonly int _priority;

        public UpdateGroup(ISession session, int priority)
        {
            _priority = priority;
        }

        public void Add(IBasicParameter parameter)
        {
            _parameters.Add(parameter);
        }

        public void Update()
        {
            foreach (IBasicParameter parameter in _parameters)
                parameter.UpdateValue(_priority);
        }
    }

    /// <summary>
    /// For sessions that save nothing: the save is reported failed through the synchronizing
    /// object.
    /// </summary>
    public class NullSaveValuesOperation : IDisposable
    {
        private NullSaveValuesOperation()
        {
        }

        public static IDisposable CreateSaveValuesOperation(IParameterDocument paramDocument, uint[] groupIds,
            SaveFinishedDelegate saveFinishedDelegate, SaveFailedDelegate saveFailedDelegate, ISession session,
            ISynchronizeInvoke synchronizeObject)
        {
            synchronizeObject.BeginInvoke(saveFailedDelegate, new object[] { "This session does not save values" });
            return new NullSaveValuesOperation();
        }

        public void Dispose()
        {
        }
    }

    public interface IStructure
    {
        TextValue[] Value { get; }
    }

    public interface IEventStatusParameter
    {
        IList<IStructure> Values { get; }
        event Action StatusChanged;
        void UpdateValue();
        void SendCommand(EventStatusDescriptor.CommandDescriptor command, int eventId);
    }

    public abstract class EventStatusParameter : IEventStatusParameter
    {
        private Action _statusChanged;

        protected EventStatusParameter(ISession session, EventStatusDescriptor descriptor)
        {
            Session = session;
            Descriptor = descriptor;
            Values = new List<IStructure>();
            IsInitialRead = true;
        }

        public ISession Session { get; private set; }
        public EventStatusDescriptor Descriptor { get; private set; }
        public IList<IStructure> Values { get; private set; }
        protected bool IsInitialRead { get; set; }
        protected bool HasStatusChangedListeners { get { return _statusChanged != null; } }

        /// <summary>
        /// Removing the last handler aborts a read in flight.
        /// </summary>
        public event Action StatusChanged
        {
            add { _statusChanged += value; }
            remove
            {
                _statusChanged -= value;
                if (_statusChanged == null)
                    AbortReadRequest();
            }
        }

        public void UpdateValue()
        {
            if (!IsUpdating && Session.IsConnected)
                BeginReadEventsState();
        }

        public void SendCommand(EventStatusDescriptor.CommandDescriptor command, int eventId)
        {
            Command(command, eventId);
        }

        protected void SignalStatusChanged()
        {
            if (_statusChanged != null)
                _statusChanged();
        }

        protected abstract void Command(EventStatusDescriptor.CommandDescriptor command, int eventId);
        protected abstract bool IsUpdating { get; }
        protected abstract void AbortReadRequest();
        protected abstract void BeginCommand(EventStatusDescriptor.CommandDescriptor command);
        protected abstract void BeginReadEventsState();
    }

    /// <summary>
    /// A logic manager value: as many UInt16 terms as its descriptor gives.
    /// </summary>
    public class LogicManagerValue
    {
        private readonly ushort[] _terms;

        public LogicManagerValue(params ushort[] terms)
        {
            _terms = terms;
        }

        public LogicManagerValue(DataStream dataStream, LogicManagerDescriptor descriptor)
        {
            _terms = new ushort[descriptor.TermCount];
            for (int i = 0; i < _terms.Length; i++)
                _terms[i] = dataStream.ReadUInt16();
        }

        public static bool IsValid(LogicManagerValue value, LogicManagerDescriptor descriptor)
        {
            return value != null && value._terms.Length == descriptor.TermCount;
        }

        public void WriteToStream(DataStream dataStream)
        {
            foreach (ushort term in _terms)
                dataStream.WriteUInt16(term);
        }

        public override string ToString()
        {
            return string.Join(", ", _terms);
        }
    }

    public interface ILogicManagerParameterValueCache
    {
        event Action ValueUpdated;
        LogicManagerValue Value { get; }
        ISession Session { get; set; }
        bool IsReadRestricted { get; }
        bool IsWriteRestricted { get; }
        void BeUnvalued();
        void WriteValue(LogicManagerValue value, WriteFinishedDelegate writeFinished, int priority);
        bool WriteAllowed { get; }
        bool IsWriting { get; }
        void AbortReadRequest();
        void AbortWriteRequest();
        bool HasChanges { get; }
        void ClearChanges();
        event Action Changed;
        void UpdateValue();
        void UpdateValue(int priority);
        int GetReplySize { get; }
    }

    public interface ILogicManagerParameter
    {
        LogicManagerValue Value { get; }
        event Action ValueUpdated;
        void UpdateValue();
        void WriteValue(LogicManagerValue value, WriteFinishedDelegate writeFinished, int priority);
        bool IsReadRestricted { get; }
        bool IsWriteRestricted { get; }
    }

    public class LogicManagerParameter : ILogicManagerParameter
    {
        private readonly ILogicManagerParameterValueCache _cache;

        public LogicManagerParameter(ILogicManagerParameterValueCache cache, LogicManagerDescriptor descriptor,
            ParameterWriteScheduler writeScheduler)
        {
            _cache = cache;
        }

        public LogicManagerValue Value { get { return _cache.Value; } }

        public event Action ValueUpdated
        {
            add { _cache.ValueUpdated += value; }
            remove { _cache.ValueUpdated -= value; }
        }

        public void UpdateValue()
        {
            _cache.UpdateValue();
        }

        public void WriteValue(LogicManagerValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            _cache.WriteValue(value, writeFinished, priority);
        }

        public bool IsReadRestricted { get { return _cache.IsReadRestricted; } }
        public bool IsWriteRestricted { get { return _cache.IsWriteRestricted; } }
    }

    /// <summary>
    /// Holds one structured value; T is the protocol's operation. One read is in flight at a time,
    /// and a finish for another or an aborted operation is ignored.
    /// </summary>
    public abstract class StructureParameterValueCache<T> : IBasicParameterValueCache where T : class
    {
        private T _readOperation;
        private T _writeOperation;
        private WriteFinishedDelegate _writeFinished;

        protected StructureParameterValueCache(ISession session, StructureParameterDescriptor descriptor)
        {
            Session = session;
            DataType = descriptor.DataTypeDescriptor;
            Communication = descriptor.Communication;
        }

        public ISession Session { get; private set; }
        public TextValue Value { get; private set; }
        public event Action ValueUpdated;
        protected IDataTypeDescriptor DataType { get; private set; }
        protected CommunicationProperties Communication { get; private set; }

        public void UpdateValue(int priority)
        {
            if (_readOperation != null || Session == null || !Session.IsConnected)
                return;
            _readOperation = BeginRead(priority);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            _writeFinished = writeFinished;
            _writeOperation = BeginWrite(value, priority);
        }

        public void AbortReadRequest()
        {
            if (_readOperation != null)
                AbortOperation(_readOperation);
            _readOperation = null;
        }

        protected TextValue ValueFromStream(DataStream dataStream)
        {
            return DataType.ReadValueFromStream(dataStream);
        }

        protected void FinishRead(T operation, bool succeeded, TextValue value)
        {
            if (!ReferenceEquals(operation, _readOperation) || IsAborted(operation))
                return;
            _readOperation = null;
            Value = value;
            SignalValueUpdated();
        }

        protected void FinishWrite(T operation, bool succeeded, TextValue value)
        {
            if (!ReferenceEquals(operation, _writeOperation) || IsAborted(operation))
                return;
            _writeOperation = null;
            if (succeeded)
                Value = value;
            SignalValueUpdated();
            WriteFinishedDelegate writeFinished = _writeFinished;
            _writeFinished = null;
            if (writeFinished != null)
                writeFinished(succeeded);
        }

        protected abstract T BeginRead(int priority);
        protected abstract T BeginWrite(TextValue value, int priority);
        protected abstract bool IsAborted(T operation);
        protected abstract void AbortOperation(T operation);

        private void SignalValueUpdated()
        {
            if (ValueUpdated != null)
                ValueUpdated();
        }
    }

    public class StructureParameter : BasicParameter
    {
        public StructureParameter(StructureParameterValueCache<IMessageExchange> cache,
            StructureParameterDescriptor descriptor, ParameterWriteScheduler writeScheduler) : base(cache, null, null)
        {
        }
    }
}
