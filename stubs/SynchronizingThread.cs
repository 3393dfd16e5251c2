// Stand-in for the host's UI thread: one thread that runs posted delegates in order.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Obtanix.Utility
{
    public class SynchronizingThread : ISynchronizeInvoke, IDisposable
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public SynchronizingThread()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "SynchronizingThread" };
            _thread.Start();
        }

        public bool InvokeRequired { get { return Thread.CurrentThread != _thread; } }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var result = new TaskCompletionSource<object>();
            _queue.Add(delegate
            {
                try
                {
                    result.SetResult(method.DynamicInvoke(args));
                }
                catch (TargetInvocationException e)
                {
                    result.SetException(e.InnerException);
                }
            });
            return result.Task;
        }

        public object EndInvoke(IAsyncResult result)
        {
            return ((Task<object>) result).GetAwaiter().GetResult();
        }

        public object Invoke(Delegate method, object[] args)
        {
            if (!InvokeRequired)
                return method.DynamicInvoke(args);
            return EndInvoke(BeginInvoke(method, args));
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
        }

        private void Run()
        {
            foreach (Action action in _queue.GetConsumingEnumerable())
                action();
        }
    }
}
