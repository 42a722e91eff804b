// Stand-in for Android.Provider.Settings.Secure: the Android ID of this phone is made from this
// machine's name (16 hex digits, the same on every run, as the real one is for an app on a phone).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Android.Content;

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(ContentResolver resolver, string name)
            {
                if (name != AndroidId)
                    return null;
                using (var sha = SHA256.Create())
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)).Take(8).Select(b => b.ToString("x2")));
            }
        }
    }
}
