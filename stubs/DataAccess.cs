// Stand-in for the maker's Obtanix.DataAccess: the protocol, factory, session, status, security and message exchange types a host uses.
using System;
using System.ComponentModel;
using Obtanix.Can;
using Obtanix.Sid;
using Obtanix.Utility;

namespace Obtanix.DataAccess
{
    public interface IProtocolProperties
    {
    }

    public class CanOpenProtocolProperties : IProtocolProperties
    {
        public CanOpenProtocolProperties(TimeSpan timeout)
        {
            Timeout = timeout;
        }

        public TimeSpan Timeout { get; private set; }

        public override string ToString()
        {
            return "CANopen, timeout " + Timeout.TotalMilliseconds + " ms";
        }
    }

    public delegate bool ContainsSessionDelegate(string identifier);
    public delegate void SessionConnectedDelegate(ISession session, bool reconnected);
    public delegate void SessionCredentialsRequiredDelegate(ISession session);
    public delegate void GetRunStatusResult(SessionRequestResult result, bool isRunning);
    public delegate void SaveFinishedDelegate();
    public delegate void SaveFailedDelegate(string reason);
    public delegate void WriteFinishedDelegate(bool succeeded);
    public delegate void MessageExchangedFinishedDelegate(IMessageExchange exchange, DataStream dataStream);

    public enum SessionRequestResult
    {
        Succeeded,
        Failed,
        Unsupported
    }

    public interface ISidDocumentProvider
    {
    }

    public interface IProgressIndicator
    {
    }

    public interface ICanApplicationProtocolFactory : IDisposable
    {
        void BuildSessions(ICanChannel channel, IProtocolProperties protocolProperties,
            bool interfaceDescriptionRequired, Action<Exception> connectFailed, Action<ISession> sessionCreated,
            ContainsSessionDelegate containsSession);
        void AbortBuildingSessions();
        IParameterBuilder ParameterBuilder { get; }
        bool IsCompatible(IProtocolProperties protocolProperties);
        ISecurity CreateSecurity(ISession session);
        IDisposable CreateSaveValuesOperation(IParameterDocument paramDocument, uint[] groupIds,
            SaveFinishedDelegate saveFinishedDelegate, SaveFailedDelegate saveFailedDelegate, ISession session,
            ISynchronizeInvoke synchronizeObject);
        IUpdateGroup CreateUpdateGroup(ISession session, int priority);
        void ConfigureMessageFilter(ICanChannel canChannel);
    }

    public interface ISession : IDisposable, INotifyPropertyChanged
    {
        event SessionConnectedDelegate Connected;
        event Action<ISession> Reconnecting;
        event Action<ISession> SidRequested;
        event Action<ISession> IdentifyingDevice;
        event Action<ISession> Disposed;
        event Action<ISession> Aborted;
        event Action<ISession> DeviceIdentityChanged;
        event SessionCredentialsRequiredDelegate CredentialsRequested;
        string Identifier { get; }
        bool IsConnected { get; }
        bool IsDisposed { get; }
        bool IsLoggedInWithCredentials { get; }
        string DeviceId { get; }
        string DeviceNetworkId { get; }
        ApplicationIdentifier ApplicationId { get; }
        ISidDocument SidDocument { get; set; }
        ISecurity Security { get; set; }
        ISynchronizeInvoke SynchronizingObject { get; }
        string CommunicationStatistics { get; }
        void Shutdown(Action<SessionRequestResult> shutdownFinished);
        void Reset(Action<SessionRequestResult> resetFinished);
        void GetRunStatus(GetRunStatusResult getRunStatusFinished);
        bool SupportsSecurityLogIn { get; }
        bool SupportsSaveValues { get; }
        bool SupportsShutdown { get; }
        bool AuthorizedAt(int level);
        bool GetSidFromDevice(ISidDocumentProvider sidProvider, Action<string> failed);
        IProgressIndicator Status { get; }
        bool IsSymbolTableSupported { get; }
        bool IsSidAvailable { get; }
    }

    public class Status : IProgressIndicator
    {
        public enum SessionStatus
        {
            Idle,
            IdentifyingDevice,
            SearchingForSid,
            Connected,
            Reconnecting,
            Disposed
        }

        private readonly SessionStatus _status;
        private readonly int _progress;

        public Status(SessionStatus status, int progress = 0)
        {
            _status = status;
            _progress = progress;
        }

        public bool IsConnectedStatus { get { return _status == SessionStatus.Connected; } }
        public bool IsDisposedStatus { get { return _status == SessionStatus.Disposed; } }
        public bool IsReconnectingStatus { get { return _status == SessionStatus.Reconnecting; } }

        public override bool Equals(object obj)
        {
            Status other = obj as Status;
            return other != null && other._status == _status && other._progress == _progress;
        }

        public override int GetHashCode()
        {
            return ((int) _status << 8) ^ _progress;
        }

        public override string ToString()
        {
            return _progress == 0 ? _status.ToString() : _status + " " + _progress + "%";
        }
    }

    public interface ISecurity
    {
        bool IsLoggedInWithCredentials { get; }
        bool AuthorizedAt(int level);
    }

    public interface IMessageExchange
    {
        void WriteRequestTo(DataStream dataStream);
        void ReadReplyFrom(DataStream dataStream);
        bool IsFinished { get; }
        bool DidSucceed { get; }
        void Abort();
        bool Aborted { get; }
    }
}

namespace Obtanix.DataAccess.Security
{
    /// <summary>
    /// Stand-in for the maker's log-in service: nobody is logged in with credentials, and only the
    /// default level 0 is authorized.
    /// </summary>
    public class DASecurity : ISecurity
    {
        private const int DefaultSecurityLevel = 0;

        public DASecurity(ISession session, ISynchronizeInvoke synchronizingObject)
        {
        }

        public bool IsLoggedInWithCredentials { get { return false; } }

        public bool AuthorizedAt(int level)
        {
            return level <= DefaultSecurityLevel;
        }
    }
}
