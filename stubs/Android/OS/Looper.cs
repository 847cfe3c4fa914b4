// Stand-in for Android.OS.Looper, Handler, Bundle and Build: the phone's main thread runs one looper,
// a queue of posted and delayed work, with a SynchronizationContext so async continuations come back to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        static Looper mainLooper;
        [ThreadStatic] static Looper current;

        readonly object gate = new object();
        readonly SortedDictionary<(long due, long seq), (Action action, bool timer)> queue = new SortedDictionary<(long, long), (Action, bool)>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly List<Action> idleHandlers = new List<Action>();
        long seq;
        bool quit;
        bool ranSinceIdle;
        int running;

        internal Looper()
        {
        }

        public static Looper MainLooper => mainLooper;

        public static Looper MyLooper() => current;

        internal System.Threading.Thread SystemThread { get; private set; }

        // Set when a piece of work threw: the app has crashed.
        internal Action<Exception> Crashed { get; set; }

        internal long Now => clock.ElapsedMilliseconds;

        // Starts the main thread; `start` runs first on it.
        internal static Looper StartMain(Action start, Action<Exception> crashed)
        {
            var looper = new Looper { Crashed = crashed };
            mainLooper = looper;
            var ready = new ManualResetEventSlim();
            looper.SystemThread = new System.Threading.Thread(() =>
            {
                current = looper;
                SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(looper));
                ready.Set();
                looper.Loop();
            }) { Name = "main", IsBackground = true };
            looper.Post(start, 0);
            looper.SystemThread.Start();
            ready.Wait();
            return looper;
        }

        // Work done on the main thread other than timers coming due; the phone watches it to tell when
        // the app has settled.
        internal long WorkCount { get; private set; }

        // timer: delayed work (a timer, a slow animation frame) rather than work the app is doing now.
        internal void Post(Action action, long delayMillis, bool timer = false)
        {
            lock (gate)
            {
                if (!timer) WorkCount++;
                queue.Add((Now + Math.Max(0, delayMillis), seq++), (action, timer));
                Monitor.PulseAll(gate);
            }
        }

        internal void RemoveAll(Func<Action, bool> match)
        {
            lock (gate)
            {
                var keys = new List<(long, long)>();
                foreach (var item in queue)
                    if (match(item.Value.action)) keys.Add(item.Key);
                foreach (var key in keys) queue.Remove(key);
            }
        }

        // Runs on the main thread each time the queue has run dry (as MessageQueue.IdleHandler).
        internal void AddIdleHandler(Action handler)
        {
            lock (gate) idleHandlers.Add(handler);
        }

        // Work is running or due now, or the idle handlers have yet to run.
        internal bool IsBusy
        {
            get
            {
                lock (gate)
                {
                    if (running > 0 || ranSinceIdle) return true;
                    foreach (var item in queue) return item.Key.due <= Now;
                    return false;
                }
            }
        }

        internal bool IsQuit
        {
            get { lock (gate) return quit; }
        }

        /// <summary>
        /// The main looper can quit here, whereas Android throws IllegalStateException when the
        /// main looper is told to quit.
        /// </summary>
        public void Quit()
        {
            lock (gate)
            {
                quit = true;
                queue.Clear();
                Monitor.PulseAll(gate);
            }
        }

        void Loop()
        {
            while (true)
            {
                Action action;
                bool timer = false;
                lock (gate)
                {
                    while (true)
                    {
                        if (quit) return;
                        if (queue.Count > 0)
                        {
                            var first = default(KeyValuePair<(long due, long seq), (Action action, bool timer)>);
                            foreach (var item in queue) { first = item; break; }
                            long wait = first.Key.due - Now;
                            if (wait <= 0)
                            {
                                queue.Remove(first.Key);
                                (action, timer) = first.Value;
                                running++;
                                ranSinceIdle = true;
                                break;
                            }
                            if (ranSinceIdle)
                            {
                                action = RunIdleHandlers;
                                running++;
                                break;
                            }
                            Monitor.Wait(gate, (int)Math.Min(wait, 1000));
                        }
                        else if (ranSinceIdle)
                        {
                            action = RunIdleHandlers;
                            running++;
                            break;
                        }
                        else
                        {
                            Monitor.Wait(gate, 1000);
                        }
                    }
                }
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    lock (gate) { quit = true; queue.Clear(); }
                    Crashed?.Invoke(ex);
                    return;
                }
                finally
                {
                    lock (gate)
                    {
                        running--;
                        if (!timer) WorkCount++;
                    }
                }
            }
        }

        void RunIdleHandlers()
        {
            Action[] handlers;
            lock (gate)
            {
                ranSinceIdle = false;
                handlers = idleHandlers.ToArray();
            }
            foreach (var handler in handlers) handler();
        }
    }

    sealed class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper looper;

        public LooperSynchronizationContext(Looper looper)
        {
            this.looper = looper;
        }

        public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state), 0);

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Looper.MyLooper() == looper)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                looper.Post(() =>
                {
                    try { d(state); } catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                }, 0);
                done.Wait();
                if (error != null) throw error;
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    public class Handler
    {
        readonly Looper looper;

        public Handler(Looper looper)
        {
            this.looper = looper ?? throw new ArgumentNullException(nameof(looper));
        }

        public Looper Looper => looper;

        /// <summary>
        /// After Quit, the action is still added to the queue here, though the loop has stopped and
        /// never runs it; Android drops it. Both return false.
        /// </summary>
        public bool Post(Action action)
        {
            looper.Post(action, 0);
            return !looper.IsQuit;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            looper.Post(action, delayMillis, delayMillis > 0);
            return !looper.IsQuit;
        }

        public void RemoveCallbacks(Action action)
        {
            looper.RemoveAll(a => a == action);
        }
    }

    public class Bundle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void PutString(string key, string value) => values[key] = value;

        public string GetString(string key) => values.TryGetValue(key, out var value) ? value as string : null;
    }

    public static class Build
    {
        public static class VERSION
        {
            // The stand-in phone runs Android 9 (API 28): runtime permissions, files reachable by path.
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29,
        R = 30
    }
}
