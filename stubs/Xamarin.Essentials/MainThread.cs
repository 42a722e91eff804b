// Stand-in for Xamarin.Essentials.MainThread: the "main thread" is one dispatcher thread of this
// process (MainThreadDispatcher) that runs posted actions one at a time, in the order posted, and
// carries a SynchronizationContext so that awaits started on it resume on it, as on a phone's UI
// thread. As in the real library, BeginInvokeOnMainThread and InvokeOnMainThreadAsync run the action
// at once when called on the main thread, and post it otherwise.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static bool IsMainThread => MainThreadDispatcher.IsDispatcherThread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                MainThreadDispatcher.Post(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            if (!IsMainThread)
                return MainThreadDispatcher.InvokeAsync(action);
            action();
            return Task.CompletedTask;
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) =>
            IsMainThread ? Task.FromResult(func()) : MainThreadDispatcher.InvokeAsync(func);

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            IsMainThread ? funcTask() : MainThreadDispatcher.InvokeAsync(funcTask);

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) =>
            IsMainThread ? funcTask() : MainThreadDispatcher.InvokeAsync(funcTask);
    }
}
