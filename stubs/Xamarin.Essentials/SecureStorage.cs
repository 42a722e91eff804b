// Stand-in for Xamarin.Essentials.SecureStorage: string values kept in memory for the life of the
// process (no key store, nothing on disk). A missing key reads as null.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static Task<string> GetAsync(string key)
        {
            CheckKey(key);
            lock (values)
                return Task.FromResult(values.TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            CheckKey(key);
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            lock (values)
                values[key] = value;
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            CheckKey(key);
            lock (values)
                return values.Remove(key);
        }

        private static void CheckKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
        }
    }
}
