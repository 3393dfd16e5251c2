/*
 * Runs commands on an event status parameter and reads its event list over CANopen SDO. When the
 * descriptor supports selection, a command first writes the event id to the selector object, and
 * only after that write succeeds writes the command's invoke value to the command object. Without
 * selection, only commands for all events are accepted, and they go straight to the command
 * object. A finished command requests a refresh, which reads the state object first and reads the
 * event array only on the first read or when the state value changed. The array is then parsed
 * into EventRecord entries and listeners are signalled.
 */
using System;
using Obtanix.DataAccess;
using System.Diagnostics;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.CanOpen
{
   class EventStatusParameter : DataAccess.EventStatusParameter
   {
      public EventStatusParameter(Session session, EventStatusDescriptor descriptor) :
         base(session, descriptor)
      {
      }

      /// <summary>
      /// Holds one event's values in descriptor attribute order; constant attributes are not read
      /// from the stream, so only non-constant ones consume bytes.
      /// </summary>
      private class EventRecord : IStructure
      {
         public EventRecord(EventStatusDescriptor descriptor, DataStream dataStream)
         {
            // Any exception thrown while reading an attribute propagates to CreateEventRecords,
            // which stops parsing there.
            var values = new System.Collections.Generic.List<TextValue>();
            foreach (var attribute in descriptor.Attributes)
            {
               if (!attribute.IsConstant)
               {
                  values.Add(attribute.DataTypeDescriptor.ReadValueFromStream(dataStream));
               }
            }
            _value = values.ToArray();
         }
        
         public TextValue[] Value { get { return _value; } }
         private readonly TextValue[] _value;
      }

      protected override void Command(EventStatusDescriptor.CommandDescriptor command, int eventId)
      {
         if (!Descriptor.IsSelectionSupported)
         {
            if (!command.IsCommandAll)
            {
               // Without selection support, a command for individual events cannot be addressed,
               // so it is refused.
               throw new InvalidOperationException("Command with selected events not supported");
            }
            BeginCommand(command);
            return;
         }

         // Write selector
         var dataStream = new MemoryDataStream(true) ;
         // The event id is written as a 32-bit integer; the command is kept so
         // WriteSelectorFinished can send it once the selector is set.
         dataStream.WriteInt32(eventId);
         _executingCommand = command;
         // This download is not stored in _readOperation, so AbortReadRequest does not cancel it.
         Connection.Send(
            new SdoDownload(Descriptor.SelectorCommunicationProperties.CANopenMultiplexor.Value,
                            WriteSelectorFinished, dataStream));
      }

      protected override bool IsUpdating
      {
         get { return !ReferenceEquals(_readOperation, null); }
      }

      protected override void AbortReadRequest()
      {
         if (!ReferenceEquals(Session, null) && Session.IsConnected)
         {
            // The abort is sent only to a connected session, but the field is cleared regardless,
            // so the next read can start.
            Connection.Abort(_readOperation);
         }
         _readOperation = null;
      }

      private void WriteSelectorFinished(IMessageExchange sender, DataStream valueWritten)
      {
         // An aborted or failed selector write drops the command, and no refresh follows.
         if (sender.Aborted)
         {
            return;
         }
         if (!sender.DidSucceed)
         {
            Trace.WriteLine(GetType().Name + " Command selector write failed.");
            return;
         }
         BeginCommand(_executingCommand);
      }

      protected override void BeginCommand(EventStatusDescriptor.CommandDescriptor command)
      {
         DataStream valueWritten = new MemoryDataStream(true);
         command.DataTypeDescriptor.WriteValueToStream(command.InvokeValue, valueWritten);
         Connection.Send(new SdoDownload(Descriptor.CommandCommunicationProperties.CANopenMultiplexor.Value,
                                         CommandFinished, valueWritten));
      }

      private void CommandFinished(IMessageExchange sender, DataStream valueWritten)
      {
         if (sender.Aborted)
         {
            return;
         }
         // The refresh runs on failure as well as success; only an aborted command skips it.
         if (!sender.DidSucceed)
         {
            Trace.WriteLine(GetType().Name + " Command failed.");
         }
         UpdateValue();
      }

      protected override void BeginReadEventsState()
      {
         // The first of two reads: the state value decides whether the event array is read at all.
         _readOperation = new SdoUpload(Descriptor.StateCommunicationProperties.CANopenMultiplexor.Value,
                                        EventsStateUpdated);
         Connection.Send(_readOperation);
      }

      private void EventsStateUpdated(IMessageExchange readOperation, DataStream dataStream)
      {
         if (!FinishReadCommon(readOperation)) return;
         var stateValue = dataStream.ReadInt32();
         // Example: the first refresh always reads the array; afterwards state 3 followed by 3
         // skips the array read, while 3 followed by 4 reads it.
         if (IsInitialRead || stateValue != _arrayState)
         {
            _arrayState = stateValue;
            BeginReadEvents();
         }
      }

      private void BeginReadEvents()
      {
         _readOperation = new SdoUpload(Descriptor.CommunicationProperties.CANopenMultiplexor.Value, EventsUpdated);
         Connection.Send(_readOperation);
      }

      /// <summary>
      /// Clears _readOperation first so another read can start, then returns false when the read
      /// was aborted, when no status-changed listeners remain, or when it failed (traced).
      /// </summary>
      private bool FinishReadCommon(IMessageExchange readOperation)
      {
         _readOperation = null;
         if (readOperation.Aborted || !HasStatusChangedListeners)
         {
            return false;
         }
         if (!readOperation.DidSucceed)
         {
            Trace.WriteLine(GetType() + " failed to read array state or array.");
            return false;
         }
         return true;
      }

      private void EventsUpdated(IMessageExchange readOperation, DataStream dataStream)
      {
         if (!FinishReadCommon(readOperation)) return; // return if operation aborted
         // Cleared only after a successful array read, so if the first array read fails, the next
         // state read fetches the array again whatever its value.
         IsInitialRead = false;
         CreateEventRecords(dataStream);
         SignalStatusChanged();
      }

      private void CreateEventRecords(DataStream dataStream)
      {
         // Records are parsed until the stream is exhausted; if a record throws part way, the
         // records already parsed remain and the partial one is not added.
         Values.Clear();
         try
         {
            while (dataStream.Position < dataStream.Length)
            {
               Values.Add(new EventRecord(Descriptor, dataStream));
            }
         }
         catch (Exception) // Invalid EventRecord size means nothing more to parse, exception is a symptom and not the problem.
         {
            Trace.WriteLine("Invalid event data for " + Descriptor.Name);
         }
      }
      
      /// <summary>
      /// The last state value read, compared on each state read to detect a change.
      /// </summary>
      private int _arrayState;
      private SdoUpload _readOperation;
      private EventStatusDescriptor.CommandDescriptor _executingCommand;

      private Connection Connection
      {
         get { return ((Session)Session).Connection; }
      }
   }
   
}
