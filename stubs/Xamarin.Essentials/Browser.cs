// Stand-in for Xamarin.Essentials.Browser: no browser here, so OpenAsync prints the page a phone
// would open, keeps it in Opened (the stand-in's own record, for tests) and completes.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        private static readonly List<Uri> opened = new List<Uri>();

        /// <summary>Stand-in only: the addresses opened so far, oldest first.</summary>
        public static IReadOnlyList<Uri> Opened
        {
            get { lock (opened) return opened.ToArray(); }
        }

        public static Task OpenAsync(string uri) =>
            OpenAsync(new Uri(uri ?? throw new ArgumentNullException(nameof(uri))));

        public static Task OpenAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            lock (opened)
                opened.Add(uri);
            Console.WriteLine($"[Browser] the phone would open {uri} in the system browser");
            return Task.CompletedTask;
        }
    }
}
