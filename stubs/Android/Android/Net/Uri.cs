// Stand-in for Android.Net.Uri: keeps the text it was parsed from; Scheme is what comes before the
// first ':' and Host the host of the authority after "//", both as written (Android does not change
// their case).
using System;

namespace Android.Net
{
    public sealed class Uri
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

        public string Scheme
        {
            get
            {
                var colon = text.IndexOf(':');
                return colon > 0 && text.IndexOfAny(new[] { '/', '?', '#' }, 0, colon) < 0 ? text.Substring(0, colon) : null;
            }
        }

        public string Host
        {
            get
            {
                var scheme = Scheme;
                var start = scheme == null ? 0 : scheme.Length + 1;
                if (string.CompareOrdinal(text, start, "//", 0, 2) != 0)
                    return null;
                start += 2;
                var end = text.IndexOfAny(new[] { '/', '?', '#' }, start);
                var authority = end < 0 ? text.Substring(start) : text.Substring(start, end - start);
                authority = authority.Substring(authority.LastIndexOf('@') + 1);
                var port = authority.LastIndexOf(':');
                if (port >= 0 && authority.IndexOf(']') < port)
                    authority = authority.Substring(0, port);
                return global::System.Uri.UnescapeDataString(authority);
            }
        }

        public override string ToString() => text;
    }
}
