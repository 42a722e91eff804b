// Stand-in for Xamarin.CommunityToolkit.Extensions.VisualElementExtension.DisplayToastAsync: there is no
// screen, so the toast is printed, kept in Toasts (the stand-in's own record, for tests) and the task
// completes once the toast's duration has passed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class VisualElementExtension
    {
        private static readonly List<string> toasts = new List<string>();

        /// <summary>Stand-in only: the messages toasted so far, oldest first.</summary>
        public static IReadOnlyList<string> Toasts
        {
            get { lock (toasts) return toasts.ToArray(); }
        }

        public static Task DisplayToastAsync(this VisualElement element, string message, int durationMilliseconds = 3000)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));
            lock (toasts)
                toasts.Add(message);
            Console.WriteLine($"[Toast] {message} ({durationMilliseconds} ms)");
            return Task.Delay(durationMilliseconds);
        }
    }
}
