using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obtanix.Can;
using Obtanix.DataAccess;
using Obtanix.Utility;
using Xunit;

namespace Obtanix.CanOpen.Tests
{
    /// <summary>
    /// The host's part as the example joins it: a UI thread, a virtual bus with a host channel,
    /// node 5 and a factory building sessions from heartbeats. Session events are logged by name.
    /// </summary>
    internal sealed class Bench : IDisposable
    {
        public readonly SynchronizingThread Thread = new SynchronizingThread();
        public readonly VirtualCanBus Bus = new VirtualCanBus();
        public readonly ICanChannel HostChannel;
        public readonly ICanChannel Other;
        public readonly SimulatedNode Node;
        public readonly ApplicationProtocolFactory Factory;
        public readonly List<ISession> Sessions = new List<ISession>();
        public readonly List<string> Events = new List<string>();
        private readonly List<ReceivedFrameInfo> _frames = new List<ReceivedFrameInfo>();

        public Bench(bool interfaceDescriptionRequired = false, uint vendorId = 0x170)
        {
            HostChannel = Bus.CreateChannel();
            Other = Bus.CreateChannel();
            Other.MessageReceived += (channel, frame) =>
            {
                lock (_frames)
                    _frames.Add(frame);
            };
            Node = new SimulatedNode(Bus.CreateChannel(), 5);
            Node.Entries[0x101801] = BitConverter.GetBytes(vendorId);
            Node.Entries[0x101804] = BitConverter.GetBytes(12345u);
            Node.Entries[0x100A00] = Encoding.ASCII.GetBytes("Valve-2.4.1");
            Node.Entries[0x200001] = BitConverter.GetBytes((ushort) 1500);
            Factory = new ApplicationProtocolFactory(Thread);
            Factory.ConfigureMessageFilter(HostChannel);
            Factory.BuildSessions(HostChannel, new CanOpenProtocolProperties(TimeSpan.FromMilliseconds(100)),
                interfaceDescriptionRequired, exception => { }, Watch,
                identifier => Sessions.Exists(session => session.Identifier == identifier));
        }

        private void Watch(ISession session)
        {
            Sessions.Add(session);
            session.Connected += (s, reconnected) => Events.Add(reconnected ? "Reconnected" : "Connected");
            session.Reconnecting += s => Events.Add("Reconnecting");
            session.SidRequested += s => Events.Add("SidRequested");
            session.Aborted += s => Events.Add("Aborted");
            session.Disposed += s => Events.Add("Disposed");
            session.DeviceIdentityChanged += s => Events.Add("DeviceIdentityChanged");
        }

        public ISession Session { get { return Sessions[0]; } }

        /// <summary>
        /// Runs the action on the UI thread, where the host calls the library.
        /// </summary>
        public void Run(Action action)
        {
            Thread.Invoke(action, null);
        }

        /// <summary>
        /// Starts an operation on the UI thread and waits for the result it hands to its callback.
        /// </summary>
        public T Await<T>(Action<Action<T>> start)
        {
            var result = new TaskCompletionSource<T>();
            Run(() => start(value => result.TrySetResult(value)));
            Assert.True(result.Task.Wait(5000));
            return result.Task.Result;
        }

        public bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            return SpinWait.SpinUntil(() => (bool) Thread.Invoke(condition, null), milliseconds);
        }

        public bool Has(string name)
        {
            return Until(() => Events.Contains(name));
        }

        /// <summary>
        /// Sends the Operational heartbeat and waits for node 5's session to connect.
        /// </summary>
        public ISession Connect()
        {
            Node.SendHeartbeat(0x05);
            Assert.True(Until(() => Sessions.Count == 1 && Sessions[0].IsConnected));
            return Session;
        }

        public void Send(uint identifier, params byte[] data)
        {
            Other.Send(new CanIdentifier(CanIdentifier.SizeEnum.Standard, identifier), data);
        }

        /// <summary>
        /// The places in the bus log of the frames with this identifier whose command bits (the top
        /// three of the first byte) and multiplexor are those given.
        /// </summary>
        public List<int> Frames(uint identifier, byte command, uint multiplexor)
        {
            var places = new List<int>();
            lock (_frames)
            {
                for (int i = 0; i < _frames.Count; i++)
                {
                    byte[] data = _frames[i].Data;
                    if (_frames[i].Identifier.Value == identifier && data.Length == 8 && (data[0] & 0xE0) == command &&
                        (data[1] << 8 | data[2] << 16 | data[3]) == multiplexor)
                        places.Add(i);
                }
            }
            return places;
        }

        /// <summary>
        /// Starts an exchange on the UI thread and, once node 5's reply is on its way to the host,
        /// runs the replacement on another thread, so that its abort and send are posted after
        /// the reply.
        /// </summary>
        public void ReplaceAfterReply(Action start, byte replyCommand, uint multiplexor, Action replace)
        {
            Run(() =>
            {
                int replies = Frames(0x585, replyCommand, multiplexor).Count;
                start();
                Assert.True(SpinWait.SpinUntil(() => Frames(0x585, replyCommand, multiplexor).Count > replies, 5000));
                Task.Run(replace).Wait();
            });
        }

        /// <summary>
        /// Returns once every frame sent before it has reached the host channel and what its
        /// handlers posted to the UI thread has run.
        /// </summary>
        public void Flush()
        {
            var seen = new ManualResetEventSlim();
            CanMessageReceivedDelegate marker = (channel, frame) =>
            {
                if (frame.Identifier.Value == 0x77F && frame.Data.Length == 2)
                    seen.Set();
            };
            HostChannel.MessageReceived += marker;
            Send(0x77F, 0x7F, 0);
            Assert.True(seen.Wait(5000));
            HostChannel.MessageReceived -= marker;
            Run(() => { });
        }

        public void Dispose()
        {
            Run(() =>
            {
                foreach (ISession session in Sessions)
                    session.Dispose();
                Factory.Dispose();
            });
            Thread.Dispose();
        }
    }
}
