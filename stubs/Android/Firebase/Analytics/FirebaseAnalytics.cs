// Stand-in for Firebase.Analytics.FirebaseAnalytics: nothing is sent anywhere; each logged event is kept
// by the host (AndroidHost.AnalyticsEvents) with its parameters and printed.
using System;
using Android;
using Android.Content;
using Android.OS;

namespace Firebase.Analytics
{
    public sealed class FirebaseAnalytics
    {
        private static readonly FirebaseAnalytics Instance = new FirebaseAnalytics();

        private FirebaseAnalytics()
        {
        }

        public static FirebaseAnalytics GetInstance(Context context) =>
            FirebaseApp.Default != null
                ? Instance
                : throw new InvalidOperationException("Default FirebaseApp is not initialized in this process. Make sure to call FirebaseApp.InitializeApp(Context) first.");

        public void LogEvent(string name, Bundle parameters) => AndroidHost.AddAnalyticsEvent(new AnalyticsEvent(name, parameters));
    }
}
