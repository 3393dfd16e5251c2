/*
 * Caches a logic manager value that is read from and written to one CANopen object over SDO. Reads
 * go out as SdoUpload and writes as SdoDownload on the session's Connection, and each callback
 * first checks that the finishing exchange is still the tracked one, so stale replies are dropped.
 * Each accepted result raises ValueUpdated, and a write then calls the caller's delegate once.
 * Assigning Session moves the Reconnecting subscription, aborts the old session's operations and
 * clears the value. A reconnect drops all tracking without sending aborts.
 */
using System;
using Obtanix.DataAccess;
using System.Diagnostics;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.CanOpen
{
   /// <summary>
   /// LogicManagerParameterValueCache represents LogicManagerDescriptor PDO mapped values
   /// </summary>
   class LogicManagerParameterValueCache : ILogicManagerParameterValueCache
   {
      private readonly LogicManagerDescriptor _descriptor;
      private Session _session;
      private LogicManagerValue _value;
      /// <summary>
      /// Lowest priority to begin with, so the first UpdateValue passes the priority check.
      /// </summary>
      private int _currentPriority = int.MaxValue;
      private SdoUpload _readOperation;
      private SdoDownload _writeOperation;
      /// <summary>
      /// Callback for the current write; it is cleared before being called, so it runs at most
      /// once.
      /// </summary>
      private WriteFinishedDelegate _writeFinished;

      /// <summary>
      /// Occurs after a response to a read request was received.
      /// Also occurs after a response to a write request was received; 
      /// the value returned may be that given in a read request sent
      /// at some other time.
      /// </summary>
      public event Action ValueUpdated;

      public LogicManagerValue Value { get { return _value; } }

      public ISession Session
      {
         get { return _session; }
         set
         {
            // The value and the old subscription and operations are cleared before switching, so
            // nothing from the old session stays attached.
            _value = null;
            if (_session != null)
            {
               _session.Reconnecting -= SessionReconnecting;
               AbortReadRequest();
               AbortWriteRequest();
            }
            // The cast throws InvalidCastException for a non-CANopen session; null leaves the
            // cache detached.
            _session = (Session) value;
            if (_session != null)
            {
               _session.Reconnecting += SessionReconnecting;
            }
         }
      }

      public LogicManagerParameterValueCache(Session session, LogicManagerDescriptor descriptor)
      {
         _descriptor = descriptor;
         // Assigned through the property so the Reconnecting subscription is set up.
         Session = session;
      }

      public bool IsReadRestricted { get { return !_session.AuthorizedAt(_descriptor.ReadSecurityLevel); } }

      public bool IsWriteRestricted { get { return !_session.AuthorizedAt(_descriptor.WriteSecurityLevel); } }

      /// <summary>
      /// Drops the value and any read but leaves a pending write, and does not raise ValueUpdated.
      /// </summary>
      public void BeUnvalued()
      {
         _value = null;
         AbortReadRequest();
      }

      public void WriteValue(LogicManagerValue value, WriteFinishedDelegate writeFinished, int priority)
      {
         // Only one write may be pending; the value is also validated before anything is sent.
         if (IsWriting)
         {
            Trace.WriteLine(DateTime.Now + " : Parameter: " + _descriptor.Name + " already has a write request delegate pending.");
            throw new InvalidOperationException("Parameter: " + _descriptor.Name + " already has a write request delegate pending.");
         }
         if (!LogicManagerValue.IsValid(value, _descriptor))
         {
            Trace.WriteLine("Invalid LogicManagerValue being set on LogicManagerParameter: " + _descriptor.Name.DisplayName);
            throw new ArgumentException("Invalid LogicManager value: " + value);
         }
         var dataStream = new MemoryDataStream(true);
         value.WriteToStream(dataStream);

         // Rewinds after serialising so the download sends the value from its first byte.
         dataStream.Position = 0;
         _writeOperation = new SdoDownload(_descriptor.CommunicationProperties.CANopenMultiplexor.Value, 
                                          WriteOperationFinished, dataStream);
         _session.Connection.Send(_writeOperation, priority);
         _writeFinished = writeFinished;
      }

      /// <summary>
      /// Checks only that a connection exists, not IsConnected or the write security level.
      /// </summary>
      public bool WriteAllowed { get { return _session != null && _session.Connection != null; } }

      public bool IsWriting { get { return !ReferenceEquals(_writeOperation, null); } }

      public void AbortReadRequest()
      {
         AbortOperation(_readOperation);
         _readOperation = null;
      }

      public void AbortWriteRequest()
      {
         AbortOperation(_writeOperation);
         _writeOperation = null;
         _writeFinished = null;
      }

      public bool HasChanges { get; private set; }
      public void ClearChanges() { }
      public event Action Changed;

      public void UpdateValue()
      {
         UpdateValue(Connection.DefaultPriority);
      }

      /// <param name="priority">Priority for asynchronous updates, where a smaller number is a higher priority.
      /// Ignored on synchronous updates, which must cancel asynchronous updates.</param>
      public void UpdateValue(int priority)
      {
         // Same rule as elsewhere: a running read at an equal or lower priority blocks the
         // request. Example: running at 5, a request at 7 returns here, while a request at 2
         // aborts it and reads at 2.
         if ((IsUpdating && priority >= _currentPriority) || _session == null || !_session.IsConnected)
         {
            return;
         }
         if (IsUpdating && priority < _currentPriority)
         {
            AbortReadRequest();
         }
         _currentPriority = priority;
         _readOperation = new SdoUpload(_descriptor.CommunicationProperties.CANopenMultiplexor.Value, ReadOperationFinished);
         _session.Connection.Send(_readOperation, priority);
      }

      public int GetReplySize { get { return 0; } }

      private bool IsUpdating { get { return !ReferenceEquals(_readOperation, null); } }

      private void ReadOperationFinished(IMessageExchange readOperation, DataStream dataStream)
      {
         // A reply to a read that was aborted or replaced is ignored.
         if (!ReferenceEquals(readOperation, _readOperation))
            return;
         try
         {
            // A failed read or a parse exception stores null, and ValueUpdated is raised in either
            // case.
            SetValue(readOperation.DidSucceed
                      ? new LogicManagerValue(dataStream, _descriptor)
                      : null);
         }
         catch (Exception) { SetValue(null); }
      }

      private void SetValue(LogicManagerValue newValue)
      {
         _value = newValue;
         // The read is cleared before ValueUpdated runs, so a handler can start a new read.
         _readOperation = null;
         if (ValueUpdated != null)
         {
            ValueUpdated();
         }
      }   

      private void AbortOperation(IMessageExchange operation)
      {
         if (_session != null && _session.IsConnected)
         {
            _session.Connection.Abort(operation);
         }
      }

      private void WriteOperationFinished(IMessageExchange sender, DataStream writtenValue)
      {
         // A reply to a write that was aborted or replaced is ignored.
         if (!ReferenceEquals(sender, _writeOperation))
            return;
         _writeOperation = null;

         // The written value is cached only on success and when someone listens; otherwise _value
         // keeps its previous content, yet ValueUpdated is still raised below.
         if (sender.DidSucceed && ValueUpdated != null)
         {
            _value = new LogicManagerValue(writtenValue, _descriptor);
         }
         
         if (ValueUpdated != null)
         {
            ValueUpdated();
         }

         if (_writeFinished != null)
         {
            // Copied and cleared before the call, so the callback can start another write.
            var writeFinished = _writeFinished;
            _writeFinished = null;
            writeFinished(sender.DidSucceed);
         }
      }

      private void SessionReconnecting(ISession session)
      {
         // Fields are cleared without sending aborts; replies to the dropped operations then fail
         // the reference checks and are ignored.
         _value = null;
         _readOperation = null;
         _writeOperation = null;
         _writeFinished = null;
      }
   }
}
