using System;
using System.Text;
using System.Threading.Tasks;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class ParameterTests
    {
        private static ParameterDescriptor Descriptor(uint multiplexor, IDataTypeDescriptor dataType)
        {
            return new ParameterDescriptor
            {
                CommunicationProperties = new CommunicationProperties { CANopenMultiplexor = multiplexor },
                DataTypeDescriptor = dataType
            };
        }

        /// <summary>
        /// Starts an operation on the UI thread and waits for the result it hands to its callback.
        /// </summary>
        internal static T Await<T>(Bench bench, Action<Action<T>> start)
        {
            var result = new TaskCompletionSource<T>();
            bench.Run(() => start(value => result.TrySetResult(value)));
            Assert.True(result.Task.Wait(5000));
            return result.Task.Result;
        }

        private static TextValue Read(Bench bench, IBasicParameter parameter)
        {
            return Await<TextValue>(bench, done =>
            {
                parameter.ValueUpdated += () => done(parameter.Value);
                parameter.UpdateValue(250);
            });
        }

        private static bool Write(Bench bench, IBasicParameter parameter, string text)
        {
            return Await<bool>(bench, done => parameter.WriteValue(new TextValue(text), succeeded => done(succeeded), 250));
        }

        [Theory]
        [InlineData(false, "1500", "2750")]
        [InlineData(true, "Pump station north", "Pump station south")]
        public void BasicParameterIsReadAndWritten(bool text, string stored, string written)
        {
            using (var bench = new Bench())
            {
                bench.Node.Entries[0x200002] = Encoding.ASCII.GetBytes("Pump station north");
                ISession session = bench.Connect();
                IBasicParameter parameter = bench.Factory.ParameterBuilder.Parameter(text ?
                    Descriptor(0x200002, new StringDataTypeDescriptor()) :
                    Descriptor(0x200001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());

                Assert.Equal(stored, Read(bench, parameter).Text);
                Assert.True(Write(bench, parameter, written));
                Assert.Equal(written, parameter.Value.Text);
                Assert.Equal(written, Read(bench, parameter).Text);
                Assert.Equal(written, text ? Encoding.ASCII.GetString(bench.Node.Entries[0x200002]) :
                    BitConverter.ToUInt16(bench.Node.Entries[0x200001]).ToString());
            }
        }

        [Fact]
        public void MissingEntryReadsNullAndFailsToWrite()
        {
            using (var bench = new Bench())
            {
                ISession session = bench.Connect();
                IBasicParameter parameter = bench.Factory.ParameterBuilder.Parameter(
                    Descriptor(0x2F0001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());

                Assert.Null(Read(bench, parameter));
                Assert.False(Write(bench, parameter, "1"));
            }
        }

        [Fact]
        public void PendingReadIsReplacedOnlyByASmallerPriorityNumber()
        {
            using (var bench = new Bench())
            {
                ISession session = bench.Connect();
                IBasicParameter parameter = bench.Factory.ParameterBuilder.Parameter(
                    Descriptor(0x200001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());
                int updates = 0;

                TextValue value = Await<TextValue>(bench, done =>
                {
                    parameter.ValueUpdated += () =>
                    {
                        updates++;
                        done(parameter.Value);
                    };
                    parameter.UpdateValue(250);
                    parameter.UpdateValue(250);
                    parameter.UpdateValue(300);
                    parameter.UpdateValue(100);
                });
                bench.Flush();

                Assert.Equal("1500", value.Text);
                Assert.Equal(1, updates);
                Assert.Equal(2, bench.Frames(0x605, 0x40, 0x200001).Count);
            }
        }

        [Fact]
        public void UpdateGroupRefreshesItsParametersAtItsPriority()
        {
            using (var bench = new Bench())
            {
                bench.Node.Entries[0x200002] = BitConverter.GetBytes(7u);
                ISession session = bench.Connect();
                IBasicParameter first = bench.Factory.ParameterBuilder.Parameter(
                    Descriptor(0x200001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());
                IBasicParameter second = bench.Factory.ParameterBuilder.Parameter(
                    Descriptor(0x200002, new IntegerDataTypeDescriptor(4, false)), session, new ParameterDocument());
                IUpdateGroup group = bench.Factory.CreateUpdateGroup(session, 100);
                group.Add(first);
                group.Add(second);

                Await<bool>(bench, done =>
                {
                    second.ValueUpdated += () => done(true);
                    first.UpdateValue(250);
                    group.Update();
                });
                bench.Flush();

                Assert.Equal("1500", first.Value.Text);
                Assert.Equal("7", second.Value.Text);
                Assert.Equal(2, bench.Frames(0x605, 0x40, 0x200001).Count);
            }
        }

        [Fact]
        public void StructureParameterIsReadAndWritten()
        {
            using (var bench = new Bench())
            {
                bench.Node.Entries[0x200003] = Encoding.ASCII.GetBytes("Inlet, outlet");
                ISession session = bench.Connect();
                var descriptor = new StructureParameterDescriptor
                {
                    Communication = new CommunicationProperties { CANopenMultiplexor = 0x200003 },
                    DataTypeDescriptor = new StringDataTypeDescriptor()
                };
                StructureParameter parameter = bench.Factory.ParameterBuilder.StructureParameter(descriptor, session, new ParameterDocument());

                TextValue read = Await<TextValue>(bench, done =>
                {
                    parameter.ValueUpdated += () => done(parameter.Value);
                    parameter.UpdateValue(250);
                });
                Assert.Equal("Inlet, outlet", read.Text);
                Assert.True(Await<bool>(bench, done => parameter.WriteValue(new TextValue("Outlet, inlet, bypass"), succeeded => done(succeeded), 250)));
                Assert.Equal("Outlet, inlet, bypass", parameter.Value.Text);
                Assert.Equal("Outlet, inlet, bypass", Encoding.ASCII.GetString(bench.Node.Entries[0x200003]));
            }
        }

        [Fact]
        public void SaveValuesOperationReportsFailure()
        {
            using (var bench = new Bench())
            {
                ISession session = bench.Connect();
                string reason = Await<string>(bench, done => bench.Factory.CreateSaveValuesOperation(new ParameterDocument(),
                    new uint[] { 1 }, () => done(null), failure => done(failure), session, bench.Thread).Dispose());

                Assert.NotNull(reason);
            }
        }
    }
}
