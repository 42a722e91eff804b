// Stand-in for Xamarin.Essentials.Preferences: typed key/value pairs kept in memory for the life of
// the process (nothing is written to disk). Like Android's SharedPreferences, Get throws when the
// key holds a value of another type, and Set with a null string removes the key.
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static bool ContainsKey(string key)
        {
            lock (values)
                return values.ContainsKey(key);
        }

        public static void Remove(string key)
        {
            lock (values)
                values.Remove(key);
        }

        public static string Get(string key, string defaultValue) => Read(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Read(key, defaultValue);
        public static int Get(string key, int defaultValue) => Read(key, defaultValue);
        public static double Get(string key, double defaultValue) => Read(key, defaultValue);

        public static void Set(string key, string value)
        {
            if (value == null)
                Remove(key);
            else
                Write(key, value);
        }

        public static void Set(string key, bool value) => Write(key, value);
        public static void Set(string key, int value) => Write(key, value);
        public static void Set(string key, double value) => Write(key, value);

        private static T Read<T>(string key, T defaultValue)
        {
            lock (values)
            {
                if (!values.TryGetValue(key, out var stored))
                    return defaultValue;
                if (stored is T typed)
                    return typed;
                throw new InvalidCastException(
                    $"Preference '{key}' holds a {stored.GetType().Name}, not a {typeof(T).Name}.");
            }
        }

        private static void Write(string key, object value)
        {
            lock (values)
                values[key] = value;
        }
    }
}
