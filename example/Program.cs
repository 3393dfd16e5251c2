/*
 * Sets up a virtual CAN bus with a host channel and a simulated node, then lets the protocol
 * factory build sessions on the host channel. Each session that connects creates a parameter for
 * the node's entry 0x200001 and chains three steps through callbacks: it reads the value, writes
 * 2750, then reads it back. The last step sets an event. The main thread waits up to five seconds
 * for that event, disposes the sessions and the factory through the synchronizing thread, and
 * turns the outcome into the exit code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Obtanix.Can;
using Obtanix.CanOpen;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Example
{
    /// <summary>
    /// The host's part: a UI thread, a CAN adapter with one device on the bus, and the protocol
    /// factory that finds the device, connects to it and reads and writes one parameter.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            var synchronizingThread = new SynchronizingThread();
            var bus = new VirtualCanBus();
            // The host channel and the node's channel come from the same bus, so the factory on
            // this channel and the node share one bus.
            ICanChannel hostChannel = bus.CreateChannel();

            var node = new SimulatedNode(bus.CreateChannel(), 5);
            node.Entries[0x101801] = BitConverter.GetBytes(0x170u);
            node.Entries[0x101804] = BitConverter.GetBytes(12345u);
            node.Entries[0x100A00] = Encoding.ASCII.GetBytes("Valve-2.4.1");
            // The key equals the descriptor's multiplexor below, so the parameter addresses this
            // entry. The cast makes BitConverter give two bytes, matching the two-byte unsigned
            // descriptor; without it the int overload gives four bytes.
            node.Entries[0x200001] = BitConverter.GetBytes((ushort) 1500);

            var factory = new ApplicationProtocolFactory(synchronizingThread);
            // Filled by the session-created callback and searched by the containsSession callback,
            // so the factory can ask whether a session with an identifier already exists.
            var sessions = new List<ISession>();
            var finished = new ManualResetEventSlim();
            var descriptor = new ParameterDescriptor
            {
                CommunicationProperties = new CommunicationProperties { CANopenMultiplexor = 0x200001 },
                DataTypeDescriptor = new IntegerDataTypeDescriptor(2, false)
            };

            factory.ConfigureMessageFilter(hostChannel);
            // A failed connect is only printed. Nothing sets the event in that case, so Main waits
            // out the full five seconds and returns 1.
            factory.BuildSessions(hostChannel, new CanOpenProtocolProperties(TimeSpan.FromMilliseconds(500)), false,
                exception => Console.WriteLine("Connect failed: " + exception.Message),
                session =>
                {
                    sessions.Add(session);
                    // The reconnected flag is ignored, so each Connected event builds a new
                    // parameter and runs the whole chain again.
                    session.Connected += (connectedSession, reconnected) =>
                    {
                        Console.WriteLine("Connected: " + connectedSession.DeviceNetworkId + ", application " + connectedSession.ApplicationId);
                        IBasicParameter parameter = factory.ParameterBuilder.Parameter(descriptor, connectedSession, new ParameterDocument());
                        // Each read adds a handler that removes itself before calling its
                        // continuation. Without the removal, later updates would run earlier
                        // continuations again. The handler is first set to null so the lambda can
                        // refer to itself.
                        Action<Action> read = then =>
                        {
                            Action updated = null;
                            updated = () =>
                            {
                                parameter.ValueUpdated -= updated;
                                then();
                            };
                            parameter.ValueUpdated += updated;
                            // The handler is subscribed before the request, so an update raised
                            // during this call is not missed.
                            parameter.UpdateValue(250);
                        };
                        read(() =>
                        {
                            Console.WriteLine("Read: " + parameter.Value);
                            // The read-back runs whether or not the write succeeded.
                            parameter.WriteValue(new TextValue("2750"), succeeded =>
                            {
                                Console.WriteLine("Written: 2750, succeeded " + succeeded);
                                read(() =>
                                {
                                    Console.WriteLine("Read back: " + parameter.Value);
                                    finished.Set();
                                });
                            }, 250);
                        });
                    };
                },
                identifier => sessions.Exists(session => session.Identifier == identifier));

            node.SendHeartbeat(0x05);
            // A result of true means the whole read-write-read chain finished, not merely that a
            // session connected.
            bool connected = finished.Wait(TimeSpan.FromSeconds(5));
            // ISynchronizeInvoke.Invoke waits for the delegate to finish. Only after that is the
            // thread disposed, so this order has to stay.
            synchronizingThread.Invoke(new Action(() =>
            {
                foreach (ISession session in sessions)
                    session.Dispose();
                factory.Dispose();
            }), null);
            synchronizingThread.Dispose();
            if (!connected)
            {
                Console.WriteLine("Nothing connected and answered within 5 seconds");
                return 1;
            }
            return 0;
        }
    }
}
