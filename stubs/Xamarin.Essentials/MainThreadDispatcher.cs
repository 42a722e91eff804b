// Stand-in's own part of Xamarin.Essentials (not in the real library): the one dispatcher thread that
// MainThread uses, made public so that the Android stand-in can use the same thread as its main
// looper and tests can post to it or wait for it. The thread starts on first use, is a background
// thread, runs posted actions one at a time in the order posted, and has a SynchronizationContext
// that posts back to it. An exception escaping a posted action is printed and raised as
// UnhandledException; the thread then goes on with the next action.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThreadDispatcher
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static readonly Thread thread = Start();

        public static bool IsDispatcherThread => global::System.Threading.Thread.CurrentThread == thread;

        /// <summary>Raised on the dispatcher thread with an exception that escaped a posted action.</summary>
        public static event Action<Exception> UnhandledException;

        /// <summary>Queues the action; it runs after every action posted before it.</summary>
        public static void Post(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            queue.Add(action);
        }

        /// <summary>Queues the action (even when called on the dispatcher thread) and completes when it has run.</summary>
        public static Task InvokeAsync(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            return InvokeAsync<bool>(() => { action(); return true; });
        }

        public static Task<T> InvokeAsync<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { tcs.TrySetResult(func()); }
                catch (OperationCanceledException) { tcs.TrySetCanceled(); }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        /// <summary>Starts funcTask on the dispatcher thread; completes as the task it returns does.</summary>
        public static Task InvokeAsync(Func<Task> funcTask)
        {
            if (funcTask == null)
                throw new ArgumentNullException(nameof(funcTask));
            return InvokeAsync<bool>(async () => { await funcTask(); return true; });
        }

        public static Task<T> InvokeAsync<T>(Func<Task<T>> funcTask)
        {
            if (funcTask == null)
                throw new ArgumentNullException(nameof(funcTask));
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try { tcs.TrySetResult(await funcTask()); }
                catch (OperationCanceledException) { tcs.TrySetCanceled(); }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        private static Thread Start()
        {
            var t = new Thread(Run) { IsBackground = true, Name = "Main thread (stand-in)" };
            t.Start();
            return t;
        }

        private static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[MainThread] unhandled exception in a posted action: {e}");
                    try { UnhandledException?.Invoke(e); }
                    catch (Exception inner) { Console.Error.WriteLine($"[MainThread] UnhandledException handler threw: {inner}"); }
                }
            }
        }

        private sealed class DispatcherSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainThreadDispatcher.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsDispatcherThread)
                    d(state);
                else
                    InvokeAsync(() => d(state)).GetAwaiter().GetResult();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
