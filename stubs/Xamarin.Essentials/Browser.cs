// Stand-in for Xamarin.Essentials.Browser: no browser here, so OpenAsync prints the page a phone
// would open and completes.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        public static Task OpenAsync(string uri) =>
            OpenAsync(new Uri(uri ?? throw new ArgumentNullException(nameof(uri))));

        public static Task OpenAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            Console.WriteLine($"[Browser] the phone would open {uri} in the system browser");
            return Task.CompletedTask;
        }
    }
}
