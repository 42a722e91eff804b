// Stand-in for Android.Webkit.CookieManager: the web view's cookies, kept per host. SetCookie takes
// "name=value" (attributes after ';' are ignored) and replaces a cookie of that name on the url's host;
// GetCookie gives the host's cookies as "a=1; b=2", or null when it has none.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Webkit
{
    public sealed class CookieManager
    {
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> cookies =
            new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        private CookieManager()
        {
        }

        public static CookieManager Instance { get; } = new CookieManager();

        public void SetCookie(string url, string value)
        {
            var pair = value.Split(';')[0];
            var equals = pair.IndexOf('=');
            var name = (equals < 0 ? pair : pair.Substring(0, equals)).Trim();
            var cookieValue = equals < 0 ? string.Empty : pair.Substring(equals + 1).Trim();
            lock (cookies)
            {
                if (!cookies.TryGetValue(HostOf(url), out var hostCookies))
                    cookies[HostOf(url)] = hostCookies = new List<KeyValuePair<string, string>>();
                hostCookies.RemoveAll(cookie => cookie.Key == name);
                hostCookies.Add(new KeyValuePair<string, string>(name, cookieValue));
            }
            AndroidHost.Print($"cookie {name} set for {HostOf(url)}");
        }

        public string GetCookie(string url)
        {
            lock (cookies)
                return cookies.TryGetValue(HostOf(url), out var hostCookies) && hostCookies.Count > 0
                    ? string.Join("; ", hostCookies.Select(cookie => $"{cookie.Key}={cookie.Value}"))
                    : null;
        }

        private static string HostOf(string url) => new Uri(url).Host;
    }
}
