/*
 * Covers basic, structure and grouped parameters over the bench node. The tests read and write
 * integer and string values, handle a missing entry, check how pending reads are replaced by
 * priority number, exercise update groups and expect a failing save-values operation. xUnit
 * creates a new instance for each test, so every test gets its own Bench, which is released in
 * Dispose.
 */
using System;
using System.Text;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class ParameterTests : IDisposable
    {
        private readonly Bench _bench = new Bench();

        public void Dispose()
        {
            _bench.Dispose();
        }

        /// <summary>
        /// Builds a minimal descriptor in which only the multiplexor and data type are set.
        /// </summary>
        private static ParameterDescriptor Descriptor(uint multiplexor, IDataTypeDescriptor dataType)
        {
            return new ParameterDescriptor
            {
                CommunicationProperties = new CommunicationProperties { CANopenMultiplexor = multiplexor },
                DataTypeDescriptor = dataType
            };
        }

        /// <summary>
        /// Starts a read at priority 250 and returns Value as it stands when ValueUpdated fires,
        /// which is null when the entry cannot be read.
        /// </summary>
        private TextValue Read(IBasicParameter parameter)
        {
            return _bench.Await<TextValue>(done =>
            {
                parameter.ValueUpdated += () => done(parameter.Value);
                parameter.UpdateValue(250);
            });
        }

        /// <summary>
        /// Returns the success flag that the write reports to its callback.
        /// </summary>
        private bool Write(IBasicParameter parameter, string text)
        {
            return _bench.Await<bool>(done => parameter.WriteValue(new TextValue(text), succeeded => done(succeeded), 250));
        }

        /// <summary>
        /// With false, the test reads a two-byte unsigned integer at 0x200001, whose node entry
        /// already reads as 1500. With true, it reads a string at 0x200002, which is set below.
        /// </summary>
        [Theory]
        [InlineData(false, "1500", "2750")]
        [InlineData(true, "Pump station north", "Pump station south")]
        public void BasicParameterIsReadAndWritten(bool text, string stored, string written)
        {
            // Set in both cases, but only the string case reads this entry.
            _bench.Node.Entries[0x200002] = Encoding.ASCII.GetBytes("Pump station north");
            ISession session = _bench.Connect();
            IBasicParameter parameter = _bench.Factory.ParameterBuilder.Parameter(text ?
                Descriptor(0x200002, new StringDataTypeDescriptor()) :
                Descriptor(0x200001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());

            Assert.Equal(stored, Read(parameter).Text);
            Assert.True(Write(parameter, written));
            // A successful write updates Value at once, and a fresh read then returns the same
            // text from the node.
            Assert.Equal(written, parameter.Value.Text);
            Assert.Equal(written, Read(parameter).Text);
            // The node's stored bytes are checked as ASCII text or as a UInt16 through
            // BitConverter, matching the data type chosen.
            Assert.Equal(written, text ? Encoding.ASCII.GetString(_bench.Node.Entries[0x200002]) :
                BitConverter.ToUInt16(_bench.Node.Entries[0x200001]).ToString());
        }

        [Fact]
        public void MissingEntryReadsNullAndFailsToWrite()
        {
            // No entry is set at 0x2F0001, so the read yields a null value and the write reports
            // false instead of throwing.
            ISession session = _bench.Connect();
            IBasicParameter parameter = _bench.Factory.ParameterBuilder.Parameter(
                Descriptor(0x2F0001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());

            Assert.Null(Read(parameter));
            Assert.False(Write(parameter, "1"));
        }

        [Fact]
        public void PendingReadIsReplacedOnlyByASmallerPriorityNumber()
        {
            ISession session = _bench.Connect();
            IBasicParameter parameter = _bench.Factory.ParameterBuilder.Parameter(
                Descriptor(0x200001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());
            int updates = 0;

            // The value comes from the resent read, so both requests are out when it arrives.
            int requestsAtUpdate = _bench.Await<int>(done =>
            {
                parameter.ValueUpdated += () =>
                {
                    updates++;
                    done(_bench.Frames(0x605, 0x40, 0x200001).Count);
                };
                // 250 sends a request, and the first 100 is smaller, so it replaces that request
                // with a resend. The second 100 is equal and 300 is larger, so neither sends
                // anything, which leaves two 0x40 frames to 0x605.
                parameter.UpdateValue(250);
                parameter.UpdateValue(100);
                parameter.UpdateValue(100);
                parameter.UpdateValue(300);
            });
            // Flushing lets any further reply arrive, so the checks below show that the replaced
            // read produced no second update.
            _bench.Flush();

            Assert.Equal("1500", parameter.Value.Text);
            Assert.Equal(1, updates);
            Assert.Equal(2, requestsAtUpdate);
            Assert.Equal(2, _bench.Frames(0x605, 0x40, 0x200001).Count);
        }

        [Fact]
        public void UpdateGroupRefreshesItsParametersAtItsPriority()
        {
            // The four bytes of 7u match the four-byte integer descriptor of the second parameter.
            _bench.Node.Entries[0x200002] = BitConverter.GetBytes(7u);
            ISession session = _bench.Connect();
            IBasicParameter first = _bench.Factory.ParameterBuilder.Parameter(
                Descriptor(0x200001, new IntegerDataTypeDescriptor(2, false)), session, new ParameterDocument());
            IBasicParameter second = _bench.Factory.ParameterBuilder.Parameter(
                Descriptor(0x200002, new IntegerDataTypeDescriptor(4, false)), session, new ParameterDocument());
            // The group refreshes its members at priority 100.
            IUpdateGroup group = _bench.Factory.CreateUpdateGroup(session, 100);
            group.Add(first);
            group.Add(second);

            _bench.Await<bool>(done =>
            {
                second.ValueUpdated += () => done(true);
                // The pending read of first at 250 is replaced by the group's read at 100, which
                // gives the two requests on 0x200001 asserted below, while second is read only by
                // the group.
                first.UpdateValue(250);
                group.Update();
            });
            _bench.Flush();

            Assert.Equal("1500", first.Value.Text);
            Assert.Equal("7", second.Value.Text);
            Assert.Equal(2, _bench.Frames(0x605, 0x40, 0x200001).Count);
        }

        [Fact]
        public void StructureParameterIsReadAndWritten()
        {
            _bench.Node.Entries[0x200003] = Encoding.ASCII.GetBytes("Inlet, outlet");
            ISession session = _bench.Connect();
            // Structure descriptors take the multiplexor through Communication, not
            // CommunicationProperties.
            var descriptor = new StructureParameterDescriptor
            {
                Communication = new CommunicationProperties { CANopenMultiplexor = 0x200003 },
                DataTypeDescriptor = new StringDataTypeDescriptor()
            };
            StructureParameter parameter = _bench.Factory.ParameterBuilder.StructureParameter(descriptor, session, new ParameterDocument());

            TextValue read = _bench.Await<TextValue>(done =>
            {
                parameter.ValueUpdated += () => done(parameter.Value);
                parameter.UpdateValue(250);
            });
            Assert.Equal("Inlet, outlet", read.Text);
            // The new text is longer than the stored one, and the node entry takes its full
            // length.
            Assert.True(_bench.Await<bool>(done => parameter.WriteValue(new TextValue("Outlet, inlet, bypass"), succeeded => done(succeeded), 250)));
            Assert.Equal("Outlet, inlet, bypass", parameter.Value.Text);
            Assert.Equal("Outlet, inlet, bypass", Encoding.ASCII.GetString(_bench.Node.Entries[0x200003]));
        }

        [Fact]
        public void SaveValuesOperationReportsFailure()
        {
            ISession session = _bench.Connect();
            // The operation is asked to save parameter 1 and reports either through the success
            // callback (null) or through the failure callback (its reason). The returned operation
            // is disposed right after creation, and the failure path is expected.
            string reason = _bench.Await<string>(done => _bench.Factory.CreateSaveValuesOperation(new ParameterDocument(),
                new uint[] { 1 }, () => done(null), failure => done(failure), session, _bench.Thread).Dispose());

            Assert.NotNull(reason);
        }
    }
}
