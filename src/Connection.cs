/*
 * Connects one remote node's SDO traffic to a CAN channel and keeps that traffic on the thread of
 * a synchronizing object. Send and Abort requests are marshalled to that thread with BeginInvoke
 * before they reach the Sdo, and so are incoming frames the Sdo accepts. A one-shot retry timer,
 * also marshalled there, asks the Sdo to retry pending exchanges every half timeout. After
 * construction, calls on the Sdo run under one mutex. When retries run out or a retry throws,
 * CommunicationFailed subscribers are notified and the connection disposes itself, after which
 * calls are traced and ignored.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using Obtanix.Can;
using Obtanix.DataAccess;
using Obtanix.Utility;
using Timer = System.Timers.Timer;

namespace Obtanix.CanOpen
{
    internal sealed class Connection
    {
        public const int DefaultPriority = 250;

        /// <summary>
        /// Doubles as the disposed flag: Dispose sets it to null and IsDisposed tests for null, so
        /// members that call through it check IsDisposed first.
        /// </summary>
        private ISynchronizeInvoke _synchronizingObject;

        private readonly Timer _retryTimer;
        /// <summary>
        /// Counts retries that reported Resent over the connection's lifetime; Resends exposes it
        /// and Dispose traces it.
        /// </summary>
        private int _resendCounter = 0;
        private readonly ICanChannel _channel;
        private readonly Sdo _defaultSdo;
        /// <summary>
        /// Guards the Sdo and the disposal state. Monitor locks are reentrant, so RetryTimerElapsed
        /// can call Dispose while already holding this lock.
        /// </summary>
        private readonly object _mutex = new object();

        public Connection(uint remoteNodeId, ICanChannel channel, ISynchronizeInvoke synchronizingObject,
            TimeSpan timeout)
        {
            _synchronizingObject = synchronizingObject;
            _channel = channel;
            _channel.MessageReceived += MessageReceived;

            _defaultSdo = new Sdo(remoteNodeId, _channel, timeout);

            // The cast binds before the division, so a 2000 ms timeout gives a 1000 ms retry
            // period and 1001 ms gives 500 ms. The timer is created last because CreateRetryTimer
            // starts it and its handler uses _defaultSdo.
            _retryTimer = CreateRetryTimer((int) timeout.TotalMilliseconds/2);
        }

        public void Dispose()
        {
            // A second call does nothing, since the first call has already nulled
            // _synchronizingObject.
            if (IsDisposed)
                return;

            lock (_mutex)
            {
                // Unhooking the timer and channel handlers stops new retries and frames from
                // reaching the Sdo; work already queued on the synchronizing object re-checks
                // IsDisposed.
                _retryTimer.Elapsed -= RetryTimerElapsed;
                _retryTimer.Dispose();
                _channel.MessageReceived -= MessageReceived;
                CommunicationFailed = null;
                // Nulling this is what makes IsDisposed true for every later call.
                _synchronizingObject = null;

                _defaultSdo.Dispose();
                // The retry count is traced only when at least one resend happened.
                if (_resendCounter > 0)
                {
                    Trace.WriteLine(
                        DateTime.Now.TimeOfDay + " Communication Errors");
                    Trace.WriteLine("    Retries " + _resendCounter);
                }
            }
        }

        public void Send(IMessageExchange exchange)
        {
            Send(exchange, DefaultPriority);
        }

        public void Send(IMessageExchange exchange, int priority)
        {
            lock (_mutex)
            {
                if (IsDisposed)
                {
                    Trace.WriteLine(GetType() + ".Send() called after dispose().");
                    return;
                }

                // Off the synchronizing object's thread, the same call is queued there and this
                // one returns at once; the queued call takes the lock again and re-checks
                // disposal.
                if (_synchronizingObject.InvokeRequired)
                {
                    _synchronizingObject.BeginInvoke(new SendDelegate(Send), new object[] {exchange, priority});
                    return;
                }

                _defaultSdo.Send(exchange, priority);
            }
        }

        public void Abort(IMessageExchange exchange)
        {
            // Null or already finished exchanges are ignored without locking or marshalling.
            if (exchange == null || exchange.IsFinished)
                return;

            lock (_mutex)
            {
                if (IsDisposed)
                {
                    Trace.WriteLine(GetType() + ".Abort() called after dispose().");
                    return;
                }

                if (_synchronizingObject.InvokeRequired)
                {
                    _synchronizingObject.BeginInvoke(new Action<IMessageExchange>(Abort), new object[] {exchange});
                    return;
                }

                _defaultSdo.Abort(exchange);
            }
        }

        public int Resends
        {
            get { return _resendCounter; }
        }

        public event Action CommunicationFailed;

        public bool IsDisposed
        {
            get { return _synchronizingObject == null; }
        }

        private void SignalCommunicationFailed()
        {
            // The handler is posted, not called, so subscribers run on the synchronizing object's
            // thread. This must run before Dispose, which clears both the event and the object
            // used to post it.
            if (CommunicationFailed != null)
                _synchronizingObject.BeginInvoke(CommunicationFailed, null);
        }

        private void MessageReceived(ICanChannel channel, ReceivedFrameInfo canFrameInfo)
        {
            lock (_mutex)
            {
                // Frames the Sdo does not expect are dropped here on the channel's thread, before
                // any marshalling.
                if (IsDisposed || !_defaultSdo.WillReceiveMessage(canFrameInfo.Identifier))
                    return;

                // The frame data is wrapped now, on the receiving thread, and captured by the
                // queued delegate.
                DataStream dataStream = new MemoryDataStream(canFrameInfo.Data, true, false);

                _synchronizingObject.BeginInvoke((Action) (() =>
                                                               {
                                                                   // The delegate runs later on the synchronizing
                                                                   // object's thread, so it retakes the lock and checks
                                                                   // disposal again in case the connection was disposed
                                                                   // in between.
                                                                   lock (_mutex)
                                                                   {
                                                                       if (!IsDisposed)
                                                                           _defaultSdo.ReceiveMessage(
                                                                               canFrameInfo.Identifier, dataStream);
                                                                   }
                                                               }), null);
            }
        }

        private void RetryTimerElapsed(object source, ElapsedEventArgs args)
        {
            lock (_mutex)
            {
                if (IsDisposed)
                    return;

                try
                {
                    // Resent increments the counter, RetryLimitExceeded ends the connection, and
                    // any other status just re-arms the timer.
                    Sdo.RetryStatus retryStatus = _defaultSdo.Retry();
                    if (retryStatus == Sdo.RetryStatus.Resent)
                        _resendCounter += 1;
                    if (retryStatus == Sdo.RetryStatus.RetryLimitExceeded)
                    {
                        // Signalling must come before Dispose, because Dispose clears the event
                        // and the synchronizing object.
                        SignalCommunicationFailed();
                        Dispose();
                        return;
                    }
                    // AutoReset is false, so the timer fires again only when restarted here; a
                    // retry that ends in disposal is not rescheduled.
                    _retryTimer.Start();
                }
                catch (Exception exception)
                {
                    // Any exception from Retry is traced and handled like an exceeded retry limit.
                    Trace.WriteLine(exception);
                    SignalCommunicationFailed();
                    Dispose();
                }
            }
        }

        private Timer CreateRetryTimer(int milliseconds)
        {
            Timer timer = new Timer(milliseconds);
            timer.Elapsed += RetryTimerElapsed;
            // In one-shot mode the handler restarts the timer itself, so retry runs cannot
            // overlap. With SynchronizingObject set, Elapsed is marshalled to the same thread that
            // Send, Abort and frame delivery use.
            timer.AutoReset = false;
            timer.SynchronizingObject = _synchronizingObject;
            timer.Start();
            return timer;
        }

        public bool HasPendingExchanges
        {
            get
            {
                lock (_mutex)
                {
                    // Read under the lock so the answer is consistent with concurrent send, abort
                    // and retry work.
                    return _defaultSdo.HasPendingExchanges;
                }
            }
        }

        /// <summary>
        /// Signature used to re-queue Send(exchange, priority) through BeginInvoke.
        /// </summary>
        private delegate void SendDelegate(IMessageExchange exchange, int priority);
    }
}
