/*
 * Reads and writes one parameter value over CANopen SDO, addressing the remote object by the
 * multiplexor taken from the parameter descriptor. A read sends an SdoUpload whose reply goes to
 * ReadFinished, and a write serialises the value with the descriptor's data type into an
 * SdoDownload whose reply goes to WriteOperationFinished; both go to the session's Connection with
 * a priority. At most one read and one write are tracked, in _readOperation and _writeOperation,
 * where non-null means in progress. Each callback checks that the finishing exchange is still the
 * tracked one before passing the result to the base class.
 */
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.CanOpen
{
   class BasicParameterValueCache : DataAccess.BasicParameterValueCache
   {
      /// <summary>
      /// Throws ArgumentException when the descriptor has no CANopen multiplexor, because every SDO
      /// this cache sends is addressed by it.
      /// </summary>
      public BasicParameterValueCache(ISession session, ParameterDescriptor descriptor) : base(session, descriptor)
      {
         if (!descriptor.CommunicationProperties.CANopenMultiplexor.HasValue)
         {
            throw new System.ArgumentException("Parameter can't be created because descriptor doesn't include CANopen multiplexor value");
         }
         _canOpenMultiplexor = descriptor.CommunicationProperties.CANopenMultiplexor.Value;
         _dataType = descriptor.DataTypeDescriptor;
      }

      /// <summary>
      /// Used by Clone; only the multiplexor and data type are copied, so the clone starts with no
      /// read or write in flight and _currentPriority at int.MaxValue.
      /// </summary>
      public BasicParameterValueCache(BasicParameterValueCache other) : base(other)
      {
         _canOpenMultiplexor = other._canOpenMultiplexor;
         _dataType = other._dataType;
      }

      public override IBasicParameterValueCache Clone()
      {
         return new BasicParameterValueCache(this);
      }

      public override void UpdateValue(int priority)
      {
         // A request is dropped when a read is already running at the same or a lower priority
         // (equal or larger number), or when no session is connected. Example: with a read running
         // at 5, a request at 5 or 7 returns here, while a request at 3 aborts that read and sends
         // a new one at 3.
         if ((IsUpdating && priority >= _currentPriority) || Session == null || !Session.IsConnected)
         {
            return;
         }

         if (IsUpdating && priority < _currentPriority)
         {
            AbortReadRequest();
         }
         _currentPriority = priority;

         _readOperation = new SdoUpload(_canOpenMultiplexor, ReadFinished);
         Connection.Send(_readOperation, _currentPriority);
      }

      private bool IsUpdating
      {
         get { return !ReferenceEquals(_readOperation, null); }
      }

      /// <param name="readOperation">The same object passed to Connection.Send(),
      /// and subsequently with other callbacks (unless the config data parser modified this instance). </param>
      /// <param name="dataStream">The received data.</param>
      private void ReadFinished(IMessageExchange readOperation, DataStream dataStream)
      {
         // Replies that arrive after an abort, or after the read was cleared or replaced, are
         // ignored.
         if (!ReferenceEquals(readOperation, _readOperation) || _readOperation.Aborted)
         {
            return;
         }
         // _readOperation is still set while the base class handles the result, so an UpdateValue
         // call made from inside it at an equal or lower priority is ignored.
         UpdateFinished(readOperation.DidSucceed, dataStream);
         _readOperation = null;
      }

      /// <summary>
      /// The field is cleared even when no abort could be sent, so any later reply fails the
      /// reference check in ReadFinished.
      /// </summary>
      public override void AbortReadRequest()
      {
         AbortOperation(_readOperation);
         _readOperation = null;
      }

      protected override void BeginWrite(TextValue value, int priority, object writeLock = null)
      {
         var dataStream = new MemoryDataStream(true);
         _dataType.WriteValueToStream(value, dataStream);
         // Rewinds after serialising so the download sends the encoded value from its first byte.
         dataStream.Position = 0;
         _writeOperation = new SdoDownload(_canOpenMultiplexor, WriteOperationFinished, dataStream);
         Connection.Send(_writeOperation, priority);
      }

      public override bool IsWriting
      {
         get { return !ReferenceEquals(_writeOperation, null); }
      }

      protected override void AbortWrite()
      {
         AbortOperation(_writeOperation);
         _writeOperation = null;
      }

      private void WriteOperationFinished(IMessageExchange sender, DataStream writtenValue)
      {
         // A reply to a write that was aborted or replaced is ignored. The write is cleared before
         // the base callback runs, so that callback can start another write.
         if (!ReferenceEquals(sender, _writeOperation))
            return;
         _writeOperation = null;

         WriteOperationFinished(sender.DidSucceed, writtenValue);
      }

      private void AbortOperation(IMessageExchange operation)
      {
         // An abort reaches Connection only when there is an operation and a connected session;
         // callers clear their field either way.
         if (!ReferenceEquals(operation, null) && !ReferenceEquals(Session, null) && Session.IsConnected)
         {
            Connection.Abort(operation);
         }
      }

      private SdoDownload _writeOperation;
      private SdoUpload _readOperation;
      private readonly uint _canOpenMultiplexor;
      /// <summary>
      /// int.MaxValue is the lowest priority, so the first UpdateValue passes the priority check at
      /// any priority.
      /// </summary>
      private int _currentPriority = int.MaxValue;
      private readonly IDataTypeDescriptor _dataType;

      /// <summary>
      /// The cast throws InvalidCastException if Session is not the CANopen Session type.
      /// </summary>
      private Connection Connection
      {
         get { return ((Session)Session).Connection; }
      }
   }
}
