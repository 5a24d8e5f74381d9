// Stand-in for Android.OS: the main thread's message loop (Looper), Bundle, Build and Message.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// The app's main thread: one thread running a message loop. Device.BeginInvokeOnMainThread,
    /// await continuations on it and web view callbacks all land here.
    /// </summary>
    public sealed class Looper
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        Thread thread;
        long lastBusy = System.Environment.TickCount64;
        int running;

        public static Looper MainLooper { get; } = new Looper();

        /// <summary>Called on each uncaught exception of a message: an app crash.</summary>
        public static Action<Exception> UncaughtException { get; set; } = e => Console.WriteLine("crash " + e);

        /// <summary>Runs after each batch of messages, on the main thread (the platform's layout pass).</summary>
        public static Action Idle { get; set; }

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        /// <summary>Milliseconds since the loop last ran a message.</summary>
        public long QuietFor => Volatile.Read(ref running) > 0 ? 0 : System.Environment.TickCount64 - Interlocked.Read(ref lastBusy);

        public void Start()
        {
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public void Post(Action action) => queue.Add(action);

        /// <summary>Runs a function on the main thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrentThread) return func();
            var done = new ManualResetEventSlim();
            T result = default;
            Exception error = null;
            Post(() =>
            {
                try { result = func(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null) throw new AggregateException(error);
            return result;
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainSynchronizationContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref running);
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    UncaughtException(e);
                }
                if (queue.Count == 0)
                {
                    try { Idle?.Invoke(); }
                    catch (Exception e) { UncaughtException(e); }
                }
                Interlocked.Exchange(ref lastBusy, System.Environment.TickCount64);
                Interlocked.Decrement(ref running);
            }
        }

        sealed class MainSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;
            public MainSynchronizationContext(Looper looper) => this.looper = looper;
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => looper.Invoke(() => { d(state); return 0; });
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        M = 23,
        O = 26,
        Q = 29
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }

    /// <summary>A message handed to a callback; SendToTarget delivers it.</summary>
    public class Message : Java.Lang.Object
    {
        public Java.Lang.Object Obj { get; set; }
        internal Action<Message> Target { get; set; }
        public void SendToTarget() => Target?.Invoke(this);
    }
}
