/*
 * Serves as the Android entry activity that hosts the Xamarin.Forms App. OnCreate initializes
 * Xamarin.Essentials, Xamarin.Forms and Firebase, then loads the App and keeps the reference for
 * deep links. Permission results go to Essentials so its pending permission requests can complete.
 * Intents delivered to the running activity through OnNewIntent are checked for the full-URI
 * deep-link scheme first and then for the host-only scheme.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Firebase;
using Xamarin.Forms.Platform.Android;
using Permission = Android.Content.PM.Permission;

namespace GarreTra.AndroidOS
{
    /// <summary>
    /// The listed configuration changes are handled in place, so rotation or theme changes do not
    /// recreate the activity and the App it holds.
    /// </summary>
    [Activity(
        Label = "GarreTra",
        Icon = "@mipmap/icon",
        Theme = "@style/MainTheme",
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize,
        Exported = true, ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter(new[] { global::Android.Content.Intent.ActionView }, Categories = new[] { global::Android.Content.Intent.CategoryDefault, global::Android.Content.Intent.CategoryBrowsable }, DataScheme = "garretra", DataHost = null, AutoVerify = true)]
    [IntentFilter(new[] { global::Android.Content.Intent.ActionView }, Categories = new[] { global::Android.Content.Intent.CategoryDefault, global::Android.Content.Intent.CategoryBrowsable }, DataScheme = "garretra", DataHost = null, AutoVerify = true)]

    public sealed class MainActivity : FormsAppCompatActivity
    {
        private App app;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            FirebaseApp.InitializeApp(this);

            // The App is created only after Essentials and Forms are initialized.
            LoadApplication(app = new App());
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // Without this forwarding, Permissions.RequestAsync calls such as those in
            // AndroidDevice would never complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            if (intent.Data != null)
            {
                // The scheme is compared in lower case. A match passes the whole URI and returns,
                // so the host-only branch is not tried as well.
                if (intent.Data.Scheme?.ToLower() == App.DeeplinkSchemeWithUri)
                {
                    var uri = new Uri(intent.Data.ToString());

                    // The task is not awaited, so OnNewIntent returns before the deep link
                    // finishes opening.
                    app.OpenDeeplinkWithUri(uri).ConfigureAwait(false);

                    return;
                }
            }

            if (intent.Data != null)
            {
                if (intent.Data.Scheme?.ToLower() == App.DeeplinkScheme)
                {
                    if (!string.IsNullOrEmpty(intent.Data?.Host))
                    {
                        // Only the host part reaches OpenDeeplink, so any path or query is
                        // dropped, and links without a host are ignored.
                        app.OpenDeeplink(intent.Data.Host).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
