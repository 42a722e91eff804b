/*
 * Sends named analytics events with optional string parameters to Firebase Analytics, and is
 * registered with the Xamarin.Forms DependencyService. The constructor stores the Firebase
 * instance in a static field, so every new service object replaces the shared instance. The
 * single-parameter overload either wraps its pair in a dictionary or sends the event without
 * parameters, and passes on to the dictionary overload.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Firebase.Analytics;
using GarreTra.User;
using AnalyticsBundle = Android.OS.Bundle;

[assembly: Xamarin.Forms.Dependency(typeof(GarreTra.AndroidOS.FirebaseAnalyticsService))]

namespace GarreTra.AndroidOS
{
    public sealed class FirebaseAnalyticsService : IAnalyticsService
    {
        private static FirebaseAnalytics firebaseAnalytics;

        public FirebaseAnalyticsService()
        {
            firebaseAnalytics = FirebaseAnalytics.GetInstance(Android.App.Application.Context);
        }

        public void SendEvent(string id, string paramName = null, string value = null)
        {
            // If either the name or the value is blank, the event is logged with no parameters at
            // all.
            if (string.IsNullOrWhiteSpace(paramName) || string.IsNullOrWhiteSpace(value))
            {
                // With two arguments the dictionary overload wins, because the other one would
                // still need its optional value filled in, so this call does not recurse.
                SendEvent(id, null);
            }
            else
            {
                SendEvent(id, new Dictionary<string, string>
                {
                    { paramName, value }
                });
            }
        }

        public void SendEvent(string id, IDictionary<string, string> args)
        {
            try
            {
                if (args == null)
                {
                    firebaseAnalytics.LogEvent(id, null);
                    return;
                }

                var bundle = new AnalyticsBundle();

                // Each pair becomes a string entry in the Bundle that Firebase logs.
                foreach (var (key, value) in args)
                {
                    bundle.PutString(key, value);
                }

                firebaseAnalytics.LogEvent(id, bundle);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
