// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): one UI thread that runs a queue.
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// The UI thread here is a background thread that this class starts itself. Its loop never
    /// exits, so it lasts until the process ends. In Silverlight the plug-in owns the UI thread.
    /// </summary>
    public sealed class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly Thread thread;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            lock (queue)
            {
                queue.Enqueue(a);
                Monitor.Pulse(queue);
            }
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return BeginInvoke(() => d.DynamicInvoke(args));
        }

        /// <summary>Host side: runs the action on the UI thread and waits for it (inline when already there).</summary>
        public void Invoke(Action a)
        {
            Invoke<object>(() => { a(); return null; });
        }

        /// <summary>Host side: runs the function on the UI thread, waits and hands back its result or exception.</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (CheckAccess()) return f();
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try { result = f(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            while (true)
            {
                Action next;
                lock (queue)
                {
                    while (queue.Count == 0) Monitor.Wait(queue);
                    next = queue.Dequeue();
                }
                try { next(); }
                catch (Exception ex)
                {
                    // What Silverlight hands to Application.UnhandledException is reported here.
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
                }
            }
        }
    }

    public sealed class DispatcherOperation { }

    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            dispatcher.BeginInvoke(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            dispatcher.Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    public sealed class Deployment
    {
        private static readonly Lazy<Deployment> current = new Lazy<Deployment>(() => new Deployment());

        private Deployment()
        {
            Dispatcher = new Dispatcher();
        }

        public static Deployment Current { get { return current.Value; } }

        public Dispatcher Dispatcher { get; private set; }
    }
}
