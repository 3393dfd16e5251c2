/*
 * Exercises logic manager parameters against the bench's simulated node. A value of several terms
 * is read from and written to one object-dictionary entry, and a read or write that is replaced
 * while its reply is in flight reports only the replacement. Malformed or overlapping writes
 * throw. Access restriction follows the descriptor's security levels once a session security
 * object exists. Each test builds its own Bench and disposes it at the end.
 */
using System;
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    public class LogicManagerTests
    {
        /// <summary>
        /// Shared descriptor with three terms at multiplexor 0x210001, readable at level 0 but
        /// writable only at level 2, which SecurityRestrictsLevelsAboveZero relies on.
        /// </summary>
        private static readonly LogicManagerDescriptor Descriptor = new LogicManagerDescriptor
        {
            Name = new ParameterName { DisplayName = "Start logic" },
            ReadSecurityLevel = 0,
            WriteSecurityLevel = 2,
            CommunicationProperties = new CommunicationProperties { CANopenMultiplexor = 0x210001 },
            TermCount = 3
        };

        [Fact]
        public void LogicManagerValueIsReadAndWritten()
        {
            using (var bench = new Bench())
            {
                // Each term takes two little-endian bytes, so these six bytes are the terms 1, 2
                // and 3 that the read must render as "1, 2, 3".
                bench.Node.Entries[0x210001] = new byte[] { 1, 0, 2, 0, 3, 0 };
                ISession session = bench.Connect();
                ILogicManagerParameter parameter = bench.Factory.ParameterBuilder.LogicManagerParameter(Descriptor, session, new ParameterDocument());

                string read = bench.Await<string>(done =>
                {
                    parameter.ValueUpdated += () => done(parameter.Value.ToString());
                    parameter.UpdateValue();
                });
                Assert.Equal("1, 2, 3", read);
                Assert.True(bench.Await<bool>(done =>
                    parameter.WriteValue(new LogicManagerValue(4, 5, 0x106), succeeded => done(succeeded), 250)));
                Assert.Equal("4, 5, 262", parameter.Value.ToString());
                // 0x106 is 262, stored low byte first as 6 then 1, so the entry becomes 4,0, 5,0,
                // 6,1.
                Assert.Equal(new byte[] { 4, 0, 5, 0, 6, 1 }, bench.Node.Entries[0x210001]);
            }
        }

        [Fact]
        public void RepliesToAReplacedReadOrWriteAreIgnored()
        {
            using (var bench = new Bench())
            {
                bench.Node.Entries[0x210001] = new byte[] { 1, 0, 2, 0 };
                // Uses the value cache directly with a two-term descriptor, so the four-byte entry
                // above matches TermCount.
                var cache = new LogicManagerParameterValueCache((Session) bench.Connect(), new LogicManagerDescriptor
                    { Name = Descriptor.Name, CommunicationProperties = Descriptor.CommunicationProperties, TermCount = 2 });
                var values = new List<string>();
                cache.ValueUpdated += () => values.Add(cache.Value.ToString());

                // The replacing read runs after the node has replied to the first read's 0x40
                // request on this multiplexor, and it changes the entry first. That keeps the two
                // results apart: "1, 2" would come from the first read and "3, 4" from the
                // replacement.
                bench.ReplaceAfterReply(() => cache.UpdateValue(), 0x40, 0x210001, () =>
                {
                    bench.Node.Entries[0x210001] = new byte[] { 3, 0, 4, 0 };
                    cache.UpdateValue(100);
                });
                Assert.True(bench.Until(() => values.Count > 0));
                // Flushing lets any late update arrive before the check that only the
                // replacement's value was reported.
                bench.Flush();
                Assert.Equal(new[] { "3, 4" }, values);

                string written = null;
                // Write counterpart keyed on 0x60: the first write is aborted and a second is
                // issued, and only the second write's value may reach the callback.
                bench.ReplaceAfterReply(() => cache.WriteValue(new LogicManagerValue(5, 6), succeeded => { }, 250), 0x60, 0x210001, () =>
                {
                    cache.AbortWriteRequest();
                    cache.WriteValue(new LogicManagerValue(7, 8), succeeded => written = cache.Value.ToString(), 250);
                });
                Assert.True(bench.Until(() => written != null));
                Assert.Equal("7, 8", written);
            }
        }

        [Fact]
        public void InvalidOrOverlappingWritesThrow()
        {
            using (var bench = new Bench())
            {
                bench.Node.Entries[0x210001] = new byte[6];
                ISession session = bench.Connect();
                ILogicManagerParameter parameter = bench.Factory.ParameterBuilder.LogicManagerParameter(Descriptor, session, new ParameterDocument());

                // Two terms against a descriptor expecting three are rejected with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => parameter.WriteValue(new LogicManagerValue(1, 2), succeeded => { }, 250));
                // Both writes are issued inside one bench.Run, so the second one starts while the
                // first is still pending and throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => bench.Run(() =>
                {
                    parameter.WriteValue(new LogicManagerValue(1, 2, 3), succeeded => { }, 250);
                    parameter.WriteValue(new LogicManagerValue(1, 2, 3), succeeded => { }, 250);
                }));
            }
        }

        [Fact]
        public void SecurityRestrictsLevelsAboveZero()
        {
            using (var bench = new Bench(true))
            {
                // With Bench(true), a heartbeat from node 5 leads to a SID document request rather
                // than a connection, so a document with a level-based security descriptor is
                // assigned next.
                bench.Node.SendHeartbeat(0x05);
                Assert.True(bench.Has("SidRequested"));
                ISession session = bench.Session;
                var security = new SecurityDescriptor { ServlinkAuthenticationType = SecurityDescriptor.ServlinkAuthenticationTypes.SecurityLevel };
                bench.Run(() => session.SidDocument = new SidDocument(session.ApplicationId, security));
                ILogicManagerParameter parameter = bench.Factory.ParameterBuilder.LogicManagerParameter(Descriptor, session, new ParameterDocument());

                // Before session.Security is set, neither direction is restricted, even though the
                // write level is 2.
                Assert.False(parameter.IsReadRestricted || parameter.IsWriteRestricted);
                // Once a security object exists, levels above zero restrict access: write level 2
                // is restricted and read level 0 is not.
                session.Security = bench.Factory.CreateSecurity(session);
                Assert.False(parameter.IsReadRestricted);
                Assert.True(parameter.IsWriteRestricted);
            }
        }

        [Fact]
        public void NoSecurityForASessionWithoutSidDocument()
        {
            using (var bench = new Bench())
            {
                // CreateSecurity yields null for a session reached through bench.Connect() when no
                // SID document has been assigned.
                Assert.Null(bench.Factory.CreateSecurity(bench.Connect()));
            }
        }
    }
}
