using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class EventStatusTests
    {
        private const uint State = 0x300001;
        private const uint List = 0x300002;
        private const uint Command = 0x300003;
        private const uint Selector = 0x300004;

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

        private static readonly EventStatusDescriptor.CommandDescriptor AcknowledgeAll = new EventStatusDescriptor.CommandDescriptor
        {
            IsCommandAll = true,
            DataTypeDescriptor = new IntegerDataTypeDescriptor(1, false),
            InvokeValue = new TextValue("3")
        };

        private static Bench Start(bool selection, out IEventStatusParameter parameter, out List<string> changes)
        {
            var bench = new Bench();
            bench.Node.Entries[State] = BitConverter.GetBytes(1);
            bench.Node.Entries[List] = new byte[] { 1, 0, 7, 2, 0, 9, 3 };
            bench.Node.Entries[Command] = new byte[1];
            bench.Node.Entries[Selector] = new byte[4];
            IEventStatusParameter created = bench.Factory.ParameterBuilder.EventStatusParameter(Descriptor(selection), bench.Connect());
            var log = new List<string>();
            bench.Run(() => created.StatusChanged += () => log.Add(string.Join(";", created.Values.Select(record => string.Join(",", record.Value.Select(value => value.Text))))));
            parameter = created;
            changes = log;
            return bench;
        }

        [Fact]
        public void EventListIsReadWhenTheStateChanges()
        {
            IEventStatusParameter parameter;
            List<string> changes;
            using (Bench bench = Start(false, out parameter, out changes))
            {
                bench.Run(parameter.UpdateValue);
                Assert.True(bench.Until(() => changes.Count == 1));
                Assert.Equal("1,7;2,9", changes[0]);

                bench.Node.Entries[List] = new byte[] { 4, 0, 1 };
                bench.Run(parameter.UpdateValue);
                Assert.True(bench.Until(() => bench.Frames(0x585, 0x40, State).Count == 2));
                bench.Flush();
                bench.Flush();
                Assert.Single(bench.Frames(0x605, 0x40, List));

                bench.Node.Entries[State] = BitConverter.GetBytes(2);
                bench.Run(parameter.UpdateValue);
                Assert.True(bench.Until(() => changes.Count == 2));
                Assert.Equal("4,1", changes[1]);
            }
        }

        [Fact]
        public void CommandForAllEventsIsWrittenAndRefreshes()
        {
            IEventStatusParameter parameter;
            List<string> changes;
            using (Bench bench = Start(false, out parameter, out changes))
            {
                bench.Run(() => parameter.SendCommand(AcknowledgeAll, 0));
                Assert.True(bench.Until(() => changes.Count == 1));

                Assert.Equal(new byte[] { 3 }, bench.Node.Entries[Command]);
                Assert.Throws<InvalidOperationException>(() => bench.Run(() => parameter.SendCommand(new EventStatusDescriptor.CommandDescriptor
                {
                    DataTypeDescriptor = new IntegerDataTypeDescriptor(1, false),
                    InvokeValue = new TextValue("4")
                }, 2)));
            }
        }

        [Fact]
        public void SelectedCommandWritesTheSelectorFirst()
        {
            IEventStatusParameter parameter;
            List<string> changes;
            using (Bench bench = Start(true, out parameter, out changes))
            {
                bench.Run(() => parameter.SendCommand(AcknowledgeAll, 2));
                Assert.True(bench.Until(() => changes.Count == 1));

                Assert.Equal(BitConverter.GetBytes(2), bench.Node.Entries[Selector]);
                Assert.Equal(new byte[] { 3 }, bench.Node.Entries[Command]);
                Assert.True(bench.Frames(0x605, 0x20, Selector)[0] < bench.Frames(0x605, 0x20, Command)[0]);
            }
        }
    }
}
