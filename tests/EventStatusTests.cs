/*
 * Drives an event-status parameter against node 5's simulated objects at index 0x3000: a state, an
 * event list, a command and a selector. The tests check that the list is read again only when the
 * state value changes, and that a command is written, after the selector when selection is
 * supported, and is followed by a refresh. xUnit creates a fresh instance, and so a fresh Bench,
 * for each test and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class EventStatusTests : IDisposable
    {
        private const uint State = 0x300001;
        private const uint List = 0x300002;
        private const uint Command = 0x300003;
        private const uint Selector = 0x300004;

        /// <summary>
        /// A record is a two-byte attribute, a four-byte constant one and a one-byte one; the tests
        /// expect two values per record, taken from three bytes.
        /// </summary>
        private static EventStatusDescriptor Descriptor(bool selection)
        {
            return new EventStatusDescriptor
            {
                Name = new ParameterName { DisplayName = "Alarms" },
                CommunicationProperties = new CommunicationProperties { CANopenMultiplexor = List },
                StateCommunicationProperties = new CommunicationProperties { CANopenMultiplexor = State },
                CommandCommunicationProperties = new CommunicationProperties { CANopenMultiplexor = Command },
                SelectorCommunicationProperties = new CommunicationProperties { CANopenMultiplexor = Selector },
                IsSelectionSupported = selection,
                Attributes = new List<EventStatusDescriptor.AttributeDescriptor>
                {
                    new EventStatusDescriptor.AttributeDescriptor { DataTypeDescriptor = new IntegerDataTypeDescriptor(2, false) },
                    new EventStatusDescriptor.AttributeDescriptor { IsConstant = true, DataTypeDescriptor = new IntegerDataTypeDescriptor(4, false) },
                    new EventStatusDescriptor.AttributeDescriptor { DataTypeDescriptor = new IntegerDataTypeDescriptor(1, false) }
                }
            };
        }

        /// <summary>
        /// A command for all events, which the test expects to be written to the command object as
        /// the single byte 3.
        /// </summary>
        private static readonly EventStatusDescriptor.CommandDescriptor AcknowledgeAll = new EventStatusDescriptor.CommandDescriptor
        {
            IsCommandAll = true,
            DataTypeDescriptor = new IntegerDataTypeDescriptor(1, false),
            InvokeValue = new TextValue("3")
        };

        private readonly Bench _bench = new Bench();
        private readonly List<string> _changes = new List<string>();
        private IEventStatusParameter _parameter;

        public void Dispose()
        {
            _bench.Dispose();
        }

        /// <summary>
        /// Logs each StatusChanged as the records' values: "1,7;2,9" is two records of two values.
        /// </summary>
        private void Start(bool selection)
        {
            // Each object the parameter uses must exist beforehand, because the simulated node
            // aborts an upload or a download of a missing entry.
            _bench.Node.Entries[State] = BitConverter.GetBytes(1);
            _bench.Node.Entries[List] = new byte[] { 1, 0, 7, 2, 0, 9, 3 };
            _bench.Node.Entries[Command] = new byte[1];
            _bench.Node.Entries[Selector] = new byte[4];
            _parameter = _bench.Factory.ParameterBuilder.EventStatusParameter(Descriptor(selection), _bench.Connect());
            _bench.Run(() => _parameter.StatusChanged += () => _changes.Add(string.Join(";",
                _parameter.Values.Select(record => string.Join(",", record.Value.Select(value => value.Text))))));
        }

        [Fact]
        public void EventListIsReadWhenTheStateChanges()
        {
            Start(false);
            _bench.Run(_parameter.UpdateValue);
            Assert.True(_bench.Until(() => _changes.Count == 1));
            // From 1,0,7,2,0,9,3: the bytes 1,0 give 1 and 7 gives 7, then 2,0 and 9 give the
            // second record; the last byte is too short for a record and yields none.
            Assert.Equal("1,7;2,9", _changes[0]);

            _bench.Node.Entries[List] = new byte[] { 4, 0, 1 };
            _bench.Run(_parameter.UpdateValue);
            // With the state still 1, the update reads the state again, as the second state reply
            // shows, but must not read the list. The two flushes let any list request sent while
            // that reply is handled reach the log before it is counted.
            Assert.True(_bench.Until(() => _bench.Frames(0x585, 0x40, State).Count == 2));
            _bench.Flush();
            _bench.Flush();
            Assert.Single(_bench.Frames(0x605, 0x40, List));

            _bench.Node.Entries[State] = BitConverter.GetBytes(2);
            _bench.Run(_parameter.UpdateValue);
            // A new state value makes the update read the list again, which now holds one record
            // taken from 4,0,1.
            Assert.True(_bench.Until(() => _changes.Count == 2));
            Assert.Equal("4,1", _changes[1]);
        }

        [Fact]
        public void CommandForAllEventsIsWrittenAndRefreshes()
        {
            Start(false);
            _bench.Run(() => _parameter.SendCommand(AcknowledgeAll, 0));
            Assert.True(_bench.Until(() => _changes.Count == 1));

            // A command for a single event on a parameter without selection support throws on the
            // UI thread, and Bench.Run rethrows that exception here through the stub's Invoke.
            Assert.Equal(new byte[] { 3 }, _bench.Node.Entries[Command]);
            Assert.Throws<InvalidOperationException>(() => _bench.Run(() => _parameter.SendCommand(new EventStatusDescriptor.CommandDescriptor
            {
                DataTypeDescriptor = new IntegerDataTypeDescriptor(1, false),
                InvokeValue = new TextValue("4")
            }, 2)));
        }

        [Fact]
        public void SelectedCommandWritesTheSelectorFirst()
        {
            Start(true);
            _bench.Run(() => _parameter.SendCommand(AcknowledgeAll, 2));
            Assert.True(_bench.Until(() => _changes.Count == 1));

            Assert.Equal(BitConverter.GetBytes(2), _bench.Node.Entries[Selector]);
            Assert.Equal(new byte[] { 3 }, _bench.Node.Entries[Command]);
            // Compares the positions of the first download requests in the bus log, so the
            // selector value 2 must go out before the command.
            Assert.True(_bench.Frames(0x605, 0x20, Selector)[0] < _bench.Frames(0x605, 0x20, Command)[0]);
        }
    }
}
