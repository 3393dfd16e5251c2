/*
 * Tracks one remote CAN node as a session: it reads the node's vendor id, serial number and
 * manufacturer software version by chained SDO uploads on a Connection, then obtains a SID
 * document before reporting Connected. Each read's callback sends the next one, so the order is
 * vendor id, then serial number, then software version, and the version is read only while none is
 * known yet. A one-shot timer repeats the vendor id and serial number reads to detect a swapped
 * device, which raises DeviceIdentityChanged and aborts. A communication failure disposes the
 * connection, raises Reconnecting and builds a fresh connection that runs the same chain; status
 * changes are published through PropertyChanged.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Timers;
using Obtanix.Can;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;
using Timer = System.Timers.Timer;

#endregion


namespace Obtanix.CanOpen
{

    internal sealed class Session : ISession
    {
        #region Constants

        /// <summary>
        /// Priority passed with every identity SDO upload this class sends.
        /// </summary>
        private const int ExchangePriority = 250;
        /// <summary>
        /// Milliseconds between identity re-checks; the timer is one-shot and is restarted after
        /// each serial number reply.
        /// </summary>
        private const int IdentityCheckInterval = 2000;
        private const int DefaultSecurityLevel = 0;
        /// <summary>
        /// SDO multiplexors for the three identity reads; VendorIdReceived, SerialNumberReceived
        /// and MfctrSwVerReceived handle their replies.
        /// </summary>
        private const uint VendorIdMultiplexor = 0x00101801;
        private const uint SerialNumberMultiplexor = 0x00101804;
        private const uint MfctrSwVerMultiplexor = 0x00100A00;
        /// <summary>
        /// Vendor id for which ApplicationId uses the software version without a vendor prefix.
        /// </summary>
        private const uint ObtanixVendorId = 0x00000170;

        #endregion

        #region Constructors

        /// <summary>
        /// Identification starts at once: Connect sends the vendor id read, so the timer and every
        /// field must be set before it runs. Identifier is the node id as decimal text, e.g. node 5
        /// gives "5". The identity timer is created here but is not started until a serial number
        /// arrives.
        /// </summary>
        public Session(uint remoteNodeId, ICanChannel channel, bool interfaceDescriptionRequired,
                       ISynchronizeInvoke synchronizingObject, TimeSpan timeout)
        {
            _remoteNodeId = remoteNodeId;
            Identifier = remoteNodeId.ToString();
            _channel = channel;
            _interfaceDescriptionRequired = interfaceDescriptionRequired;
            _synchronizingObject = synchronizingObject;
            _identityCheckTimer = CreateTimer(IdentityCheckInterval, IdentityCheckTimerElapsed);
            _timeout = timeout;
            Connect();
        }

        #endregion

        #region ISession Members

        /// <summary>
        /// A second call returns early because the status is already Disposed. Clearing the
        /// identity values first raises PropertyChanged for DeviceId, DeviceNetworkId and
        /// ApplicationId while subscribers are still attached. Disposed subscribers run before the
        /// timer is disposed and the delegates are cleared.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;

            VendorId = null;
            MfctrSwVer = null;
            SerialNumber = null;
            Disconnect();
            SetStatus(DataAccess.Status.SessionStatus.Disposed);
            if (_sidDocument != null)
                _sidDocument.Dispose();
            if (Disposed != null)
                Disposed(this);
            _identityCheckTimer.Dispose();
            ClearAllDelegates();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return DeviceNetworkId;
        }

        /// <summary>
        /// A handler added while the session is already connected is called at once with false for
        /// the reconnected flag, so late subscribers still learn of the connection; later
        /// connections reach it through SignalConnected.
        /// </summary>
        public event SessionConnectedDelegate Connected
        {
            add
            {
                _connected += value;
                if (IsConnected)
                    value(this, false);
            }
            remove { _connected -= value; }
        }

        public event Action<ISession> Reconnecting;
        public event Action<ISession> SidRequested;
        public event Action<ISession> IdentifyingDevice;
        public event Action<ISession> Disposed;
        public event Action<ISession> Aborted;
        public event Action<ISession> DeviceIdentityChanged;
        public event SessionCredentialsRequiredDelegate CredentialsRequested;

        public string Identifier { get; private set; }

        #endregion

        #region Private NotifyPropertyChanged Helper

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        #endregion
        
        #region Private VendorId, MfctrSwVer, and SerialNumber Properties

        /// <summary>
        /// Write-only; a change raises PropertyChanged for each derived property that formats the
        /// value, and assigning the same value raises nothing.
        /// </summary>
        private uint? VendorId
        {
            set
            {
                if (value != _vendorId)
                {
                    _vendorId = value;
                    NotifyPropertyChanged("DeviceId");
                    NotifyPropertyChanged("DeviceNetworkId");
                    NotifyPropertyChanged("ApplicationId");
                }
            }
        }

        private uint? SerialNumber
        {
            set
            {
                if (value != _serialNumber)
                {
                    _serialNumber = value;
                    NotifyPropertyChanged("DeviceId");
                    NotifyPropertyChanged("DeviceNetworkId");
                }
            }
        }

        private string MfctrSwVer
        {
            set
            {
                if (value != _mfctrSwVer)
                {
                    _mfctrSwVer = value;
                    NotifyPropertyChanged("ApplicationId");
                }
            }
        }

        #endregion

        #region ISession Properties

        public bool IsConnected { get { return _status.IsConnectedStatus; } }
        public bool IsDisposed { get { return _status.IsDisposedStatus; } }
        public bool IsLoggedInWithCredentials { get { return _security != null && _security.IsLoggedInWithCredentials; } }
        /// <summary>
        /// Null identity values format as empty text, so before any read the id is "-". Vendor 7
        /// with serial 42 gives "7-42", and DeviceNetworkId appends the node id, so node 5 gives
        /// "7-42-5".
        /// </summary>
        public string DeviceId { get { return _vendorId + "-" + _serialNumber; } }
        public string DeviceNetworkId { get { return DeviceId + "-" + _remoteNodeId;  } }

        public ApplicationIdentifier ApplicationId
        {
            get
            {
                if (!_vendorId.HasValue)
                    return new ApplicationIdentifier(string.Empty, string.Empty);

                // For the ObtanixVendorId constant the version string is the name on its own. Any
                // other vendor gets a vendor prefix: vendor 7 with "V1.2" gives "7-V1.2".
                return new ApplicationIdentifier(
                    _vendorId.Equals(ObtanixVendorId) ?
                        _mfctrSwVer :
                        _vendorId + "-" + _mfctrSwVer,
                    ".sid");
            }
        }

        public ISidDocument SidDocument
        {
            get { return _sidDocument; }
            set
            {
                // A document can be assigned only once per identification, and its identifier must
                // equal the current ApplicationId. A successful assignment completes the
                // connection by raising Connected. MfctrSwVerReceived clears the field before each
                // new search so that a fresh assignment is accepted.
                if (_sidDocument != null || !value.Identifier.Equals(ApplicationId))
                    throw new InvalidOperationException("Invalid SID Document assignment");

                _sidDocument = value;
                SignalConnected();
            }
        }

        public ISecurity Security
        {
            get { return _security; }
            // With no security object, AuthorizedAt grants every level.
            set { _security = value; }
        }

        public ISynchronizeInvoke SynchronizingObject { get { return _synchronizingObject; }}

        public string CommunicationStatistics
        {
            get
            {
                // Adds resends from earlier, disposed connections (summed in Disconnect) to the
                // current one's: 3 earlier plus 2 now reports 5. Without a connection the current
                // count is 0.
                int resends = _connection == null ? 0 : _connection.Resends;
                int communicationErrorTotal = _communicationErrorCount + resends;
                return (DeviceNetworkId + ":\n" +
                        "  Communication Errors Total: " + communicationErrorTotal + "\n" +
                        "  Errors for this connection:\n" +
                        "    Retries " + resends);
            }
        }

        /// <summary>
        /// Shutdown, Reset and GetRunStatus each call their callback synchronously with Unsupported
        /// and do not contact the node.
        /// </summary>
        public void Shutdown(Action<SessionRequestResult> shutdownFinished)
        {
            shutdownFinished(SessionRequestResult.Unsupported);
        }

        public void Reset(Action<SessionRequestResult> resetFinished)
        {
            resetFinished(SessionRequestResult.Unsupported);
        }

        public void GetRunStatus(GetRunStatusResult getRunStatusFinished)
        {
            getRunStatusFinished(SessionRequestResult.Unsupported, false);
        }

        public bool SupportsSecurityLogIn { get { return _sidDocument != null && _sidDocument.SupportsSecurity; } }
        public bool SupportsSaveValues { get { return false; } }
        public bool SupportsShutdown { get { return false; } }

        public bool AuthorizedAt(int level)
        {
            return _security == null || _security.AuthorizedAt(level);
        }

        /// <summary>
        /// Returns false without using the provider or calling the failure callback.
        /// </summary>
        public bool GetSidFromDevice(ISidDocumentProvider sidProvider, Action<string> failed)
        {
            return false;
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// The connection is replaced on every reconnect and is null after Disconnect, so callers
        /// that read it each time get the current one.
        /// </summary>
        public Connection Connection { get { return _connection; } }
        public uint RemoteNodeId { get { return _remoteNodeId; } }

        #endregion

        #region Private Status Helpers

        public IProgressIndicator Status { get { return _status; } }

        /// <summary>
        /// The progress value is always 0, and PropertyChanged for Status fires only when the new
        /// status differs from the current one.
        /// </summary>
        private void SetStatus(DataAccess.Status.SessionStatus status)
        {
            DataAccess.Status newStatus = new DataAccess.Status(status, 0);
            if (!_status.Equals(newStatus))
            {
                _status = newStatus;
                NotifyPropertyChanged("Status");
            }
        }

        private DataAccess.Status _status = new DataAccess.Status(DataAccess.Status.SessionStatus.Idle);

        #endregion
        
        #region Private Timer Helper

        /// <summary>
        /// SynchronizingObject makes Elapsed run through the session's synchronizing object.
        /// AutoReset false makes each check fire once, so the next check starts only when
        /// SerialNumberReceived or the elapsed handler restarts the timer.
        /// </summary>
        private Timer CreateTimer(double interval, ElapsedEventHandler elapsedDelegate)
        {
            Timer timer = new Timer(interval);
            timer.SynchronizingObject = _synchronizingObject;
            timer.AutoReset = false;
            timer.Elapsed += elapsedDelegate;
            return timer;
        }

        #endregion

        #region Private Connect Helper

        // Perform a vendor id read to see if there is a node connected
        private void Connect()
        {
            // Subscribing before the first Send lets a failure of that very read take the
            // reconnect path.
            _connection = new Connection(_remoteNodeId, _channel, _synchronizingObject, _timeout);
            _connection.CommunicationFailed += CommunicationFailed;
            _connection.Send(new SdoUpload(VendorIdMultiplexor, VendorIdReceived), ExchangePriority);
        }

        #endregion

        #region Identity Checks

        private void VendorIdReceived(IMessageExchange exchange, DataStream dataStream)
        {
            // Replies that arrive after Disconnect or Dispose are ignored.
            if (_connection == null || _connection.IsDisposed)
                return;

            if (!exchange.DidSucceed)
            {
                Trace.WriteLine("Error: Vendor Id read on node " + _remoteNodeId + " failed");
                Abort();
                return;
            }

            try
            {
                uint vendorId = dataStream.ReadUInt32();
                // A vendor id known from an earlier read that now differs means another device
                // answers at this node id, so the session aborts instead of adopting it. The first
                // read, or a matching one, goes on to the serial number read.
                if (_vendorId != null && !vendorId.Equals(_vendorId))
                {
                    Trace.WriteLine("ControlID changed. Was: " + _vendorId + ", changed to: " + vendorId + ".");
                    if (DeviceIdentityChanged != null)
                        DeviceIdentityChanged(this);
                    Abort();
                    return;
                }
                VendorId = vendorId;
                
                _connection.Send(new SdoUpload(SerialNumberMultiplexor, SerialNumberReceived), ExchangePriority);
            }
            catch (Exception)
            {
                Abort();
            }
        }

        private void SerialNumberReceived(IMessageExchange exchange, DataStream dataStream)
        {
            if (_connection == null || _connection.IsDisposed)
                return;

            uint serialNumber;

            try
            {
                // A failed serial number read is not fatal: it counts as serial 0, which every
                // later check must then match.
                if (!exchange.DidSucceed)
                {
                    Trace.WriteLine("Serial number read on node " + _remoteNodeId + " failed");
                    serialNumber = 0;
                }
                else
                {
                    serialNumber = dataStream.ReadUInt32();
                }

                if (_serialNumber != null && !serialNumber.Equals(_serialNumber))
                {
                    if (DeviceIdentityChanged != null)
                        DeviceIdentityChanged(this);
                    Abort();
                    return;
                }
                SerialNumber = serialNumber;
                // Restarting the timer here schedules the next identity check only after a full
                // vendor id and serial number round.
                _identityCheckTimer.Start();

                // On first identification the software version is read next. On a later check only
                // a reconnect needs more work, either starting a SID search or signalling
                // Connected; a routine periodic check stops here.
                if (_mfctrSwVer == null)
                {
                    SignalIdentifyingDevice();
                    _connection.Send(new SdoUpload(MfctrSwVerMultiplexor, MfctrSwVerReceived),
                                     ExchangePriority);
                }
                else if (_status.IsReconnectingStatus)
                {
                    if (_sidDocument == null)
                        SearchForSid();
                    else
                        SignalConnected();
                }
            }
            catch (Exception)
            {
                Abort();
            }
        }

        private void IdentityCheckTimerElapsed(object source, ElapsedEventArgs args)
        {
            if (_connection == null || _connection.IsDisposed)
                return;

            // A busy connection postpones the check by another interval instead of queueing a read
            // behind pending exchanges.
            if (_connection.HasPendingExchanges)
                _identityCheckTimer.Start();
            else
                _connection.Send(new SdoUpload(VendorIdMultiplexor, VendorIdReceived), ExchangePriority);
        }

        private void MfctrSwVerReceived(IMessageExchange exchange, DataStream dataStream)
        {
            if (_connection == null || _connection.IsDisposed)
                return;

            if (exchange.DidSucceed)
            {
                try
                {
                    // A reply that cannot be read as an ASCII string aborts the session. A failed
                    // exchange instead falls back to a name built from DeviceNetworkId, e.g.
                    // "CANopen-7-42-5".
                    MfctrSwVer = dataStream.ReadString(Encoding.ASCII);
                    Trace.WriteLine("Mfctr SW Ver read on node " + _remoteNodeId + " with a manufacturer software version of " + _mfctrSwVer);
                }
                catch
                {
                    Trace.WriteLine("Mfctr SW Ver read on node " + _remoteNodeId + " failed");
                    Abort();
                    return;
                }
            }
            else
            {
                Trace.WriteLine("Mfctr SW Ver read on node " + _remoteNodeId + " failed");
                // Fabricate a SID Id from the node id
                MfctrSwVer = "CANopen-" + DeviceNetworkId;
            }

            // Clearing the document lets the SidDocument setter accept a new one that matches the
            // now-known ApplicationId.
            _sidDocument = null;
            SearchForSid();
        }

        #endregion

        #region SID Document Retrieval

        private void SearchForSid()
        {
            SignalSearchingForSid();
            // FinishSidSearch is queued through BeginInvoke, so it runs on the synchronizing
            // object after the current callback has returned.
            _synchronizingObject.BeginInvoke(new Action(FinishSidSearch), null);
        }

        private void FinishSidSearch()
        {
            // When no interface description is needed, a placeholder document with the current
            // ApplicationId completes the connection at once. Otherwise the connection completes
            // only when a SidRequested subscriber or another caller assigns SidDocument.
            if (!_interfaceDescriptionRequired)
            {
                SidDocument = new NullSidDocument(ApplicationId);
                return;
            }
            if (SidRequested != null)
                SidRequested(this);
        }

        /// <summary>
        /// Aborted subscribers run before Dispose clears the state and raises Disposed.
        /// </summary>
        private void Abort()
        {
            if (Aborted != null)
                Aborted(this);
            Dispose();
        }

        private void SignalIdentifyingDevice()
        {
            SetStatus(DataAccess.Status.SessionStatus.IdentifyingDevice);
            if (IdentifyingDevice != null)
                IdentifyingDevice(this);
        }

        private void SignalConnected()
        {
            // We're in the reconnected state if the status is currently Reconnecting
            bool reconnected = _status.IsReconnectingStatus;
            // The flag is read before SetStatus overwrites the Reconnecting status.
            SetStatus(DataAccess.Status.SessionStatus.Connected);
            if (_connected != null)
                _connected(this, reconnected);
        }

        private void SignalSearchingForSid()
        {
            SetStatus(DataAccess.Status.SessionStatus.SearchingForSid);
        }

        private void SignalReconnecting()
        {
            // Repeated failures during one reconnect attempt raise Reconnecting only once.
            if (_status.IsReconnectingStatus)
                return;
            SetStatus(DataAccess.Status.SessionStatus.Reconnecting);
            if (Reconnecting != null)
                Reconnecting(this);
        }        

        #endregion

        #region Helper Methods

        /// <summary>
        /// Resends of the dropped connection are added to the running total that
        /// CommunicationStatistics reports. Unsubscribing before disposal keeps the old connection
        /// from calling CommunicationFailed again.
        /// </summary>
        private void Disconnect()
        {
            _identityCheckTimer.Stop();
            if (_connection != null)
            {
                _communicationErrorCount += _connection.Resends;
                _connection.CommunicationFailed -= CommunicationFailed;
                _connection.Dispose();
                _connection = null;
            }
        }

        private void CommunicationFailed()
        {
            if (IsDisposed)
                return;

            Disconnect();
            SignalReconnecting();
            // A Reconnecting subscriber may have disposed the session, in which case no new
            // connection is made.
            if (IsDisposed)	
                return;
            try
            {
                // An exception while building the new connection is only traced, and the session
                // stays in the Reconnecting status.
                Connect();
            } catch(Exception e)
            {
                Trace.WriteLine(e.StackTrace);
            }
        }

        private void ClearAllDelegates()
        {
            _connected = null;
            Reconnecting = null;
            IdentifyingDevice = null;
            Disposed = null;
            DeviceIdentityChanged = null;
        }

        #endregion

        public bool IsSymbolTableSupported
        {
            get { return false; }
        }

        public bool IsSidAvailable { get { return (_sidDocument != null); } }

        #region Private Fields

        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly ICanChannel _channel;
        private readonly uint _remoteNodeId;
        private readonly Timer _identityCheckTimer;
        private readonly bool _interfaceDescriptionRequired;
        private ISidDocument _sidDocument;
        private uint? _vendorId;
        private uint? _serialNumber;
        private string _mfctrSwVer;
        private Connection _connection;
        /// <summary>
        /// Sum of the resends of all connections already disposed.
        /// </summary>
        private int _communicationErrorCount;
        private readonly TimeSpan _timeout;
        private SessionConnectedDelegate _connected;
        private ISecurity _security;

        #endregion
    }
}
