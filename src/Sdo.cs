using System;
using Obtanix.Can;
using Obtanix.DataAccess;
using Obtanix.Utility;

namespace Obtanix.CanOpen
{
   /// <summary>
   /// One SDO client link to one node. Only one exchange is on the bus at a time; the rest wait in
   /// a priority queue.
   /// </summary>
   class Sdo : IDisposable
   {
      public Sdo(CanIdentifier requestCobId, CanIdentifier replyCobId, ICanChannel channel, TimeSpan timeout)
      {
         _requestCobId = requestCobId;
         _replyCobId = replyCobId;
         _channel = channel;
         _timeout = timeout;
         RetriesRemaining = RetryLimit;
      }

      /// <summary>
      /// Request identifier is 0x600 plus the node id and reply identifier is 0x580 plus the node
      /// id. Example: node 5 uses 0x605 and 0x585.
      /// </summary>
      public Sdo(uint remoteNodeId, ICanChannel channel, TimeSpan timeout) :
         this(new CanIdentifier(CanIdentifier.SizeEnum.Standard,
                                0x600 + remoteNodeId),
              new CanIdentifier(CanIdentifier.SizeEnum.Standard,
                                0x580 + remoteNodeId),
              channel, timeout)
      {
      }

      public void Dispose()
      {
         AbortAllExchanges();
         _channel = null;
      }

      public int RetriesRemaining
      {
         set
         {
            // A negative value turns retry limiting off.
            _retryLimitingEnabled = value >= 0;
            _retriesRemaining = value;
         }
      }

      public void Send(IMessageExchange exchange, int priority)
      {
         // Later exchanges wait until the current one finishes, is aborted, or times out with a
         // problem.
         if (HasPendingExchanges)
         {
            _unsentExchanges.Enqueue(exchange, priority);
            return;
         }
         Send(exchange);
         _pendingExchange = exchange;
      }

      public enum RetryStatus// values return := hex representation of bits set; least significant bit is set if message resent; second bit set if retry limit exceeded. 
      {
         NoResendRequired = 0x0,
         Resent = 0x1,
         RetryLimitExceeded = 0x2
      }

      public RetryStatus Retry()
      {
         // Meant to be polled. Nothing happens before the timeout passes.
         if (!HasPendingExchanges || DateTime.Now.CompareTo(_timeoutTime) < 0)
         {   // If no pending operation, or message is not due resent, do nothing.
            return RetryStatus.NoResendRequired;
         }
         if (_pendingExchange.IsFinished || _pendingExchange.Aborted)
         {   // In this case, there is a problem with an exchange, so try the next one.
            StartNextExchange();
            return RetryStatus.NoResendRequired;
         }
         // Resend possibly lost frame
         if (_retryLimitingEnabled)
         {
            // With RetryLimit 1, one resend is allowed per frame. After that this only reports
            // RetryLimitExceeded and the exchange stays pending.
            if (_retriesRemaining <= 0)
            {
               return 
                  RetryStatus.RetryLimitExceeded;
            }
            _retriesRemaining--;
         }
         Send(_pendingExchange);
         return RetryStatus.Resent;
      }

      public bool WillReceiveMessage(CanIdentifier cobId)
      {
         // A frame on our own request identifier means another client is using the same SDO.
         if (cobId.Equals(_requestCobId))
         {
            System.Diagnostics.Trace.WriteLine("Error: SDO contention; received request message for the same SDO as is used by this client.");
            return false;
         }
         return HasPendingExchanges && (cobId.Equals(_replyCobId) || cobId.Equals(_requestCobId));
      }

      public void ReceiveMessage(CanIdentifier cobId, DataStream dataStream)
      {
         if (!HasPendingExchanges)
         {
            return;
         }
         if (!_pendingExchange.Aborted)
         {
            _pendingExchange.ReadReplyFrom(dataStream);
            // A reply handler may dispose this Sdo, so stop before touching the channel.
            if (Disposed)
               return;
         }

         // Each reply resets the count, so the limit applies per frame, not per exchange.
         RetriesRemaining = RetryLimit;
         if (!HasPendingExchanges || _pendingExchange.IsFinished || _pendingExchange.Aborted)
         {
            StartNextExchange();
            return;
         }
         // The exchange needs more frames, so its next request is sent.
         Send(_pendingExchange);
      }

      /// <summary>
      /// Removes message exchange; will cancel exchange if exchange is in-process.
      /// Can't be called inside message exchange finished handler, otherwise operation and/or node is blocked. 
      /// </summary>
      public void Abort(IMessageExchange exchange)
      {
         _unsentExchanges.Remove(exchange);
         exchange.Abort();// will result in another read packet being transmitted for an SDO upload. 
      }

      public const int RetryLimit = 1;

      private const int CanOpenMessageByteCount = 8;

      public bool HasPendingExchanges { get  { return !ReferenceEquals(_pendingExchange, null); } }

      private bool Disposed { get  { return ReferenceEquals(_channel, null); } }

      private void Send(IMessageExchange exchange)
      {
         var dataStream = new MemoryDataStream(CanOpenMessageByteCount, true); // Buffered to prevent partial writes being sent to channel, on network failure.
         exchange.WriteRequestTo(dataStream);
         // Pads every request to 8 bytes. Example: a 4-byte request gets 4 zero bytes.
         dataStream.SetLength(CanOpenMessageByteCount);  // makes consecutive zero bytes, if needed
         _channel.Send(_requestCobId, dataStream.EncodedData);
         // The timeout restarts on every send, including resends.
         _timeoutTime = DateTime.Now.Add(_timeout);
      }

      private void StartNextExchange()
      {
         // With an empty queue no exchange is pending afterwards.
         _pendingExchange = null;
         if (_unsentExchanges.Count > 0)
         {
            _pendingExchange = _unsentExchanges.Dequeue();
            Send(_pendingExchange);
         }
      }

      private void AbortAllExchanges()
      {
         if (HasPendingExchanges)
         {
            _pendingExchange.Abort();
            _pendingExchange = null;
         }
         while (_unsentExchanges.Count > 0)
         {
            _unsentExchanges.Dequeue().Abort();
         }
      }

      private int _retriesRemaining;
      private DateTime _timeoutTime;
      private readonly TimeSpan _timeout;
      private bool _retryLimitingEnabled;
      private readonly CanIdentifier _requestCobId;
      private readonly CanIdentifier _replyCobId;
      private ICanChannel _channel;
      private IMessageExchange _pendingExchange;
      private readonly PriorityQueue<IMessageExchange> _unsentExchanges = new PriorityQueue<IMessageExchange>();
   }
}
