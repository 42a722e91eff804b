// Stand-in for Android.Content.Context: the system services GarreTra asks for (Wi-Fi, notifications),
// the content resolver, and starting activities and services, which the host (AndroidHost) records or
// runs on the main looper.
using Android.App;
using Android.Net.Wifi;

namespace Android.Content
{
    public abstract class Context
    {
        public const string WifiService = "wifi";
        public const string NotificationService = "notification";

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public object GetSystemService(string name)
        {
            switch (name)
            {
                case WifiService:
                    return WifiManager.Instance;
                case NotificationService:
                    return NotificationManager.Instance;
                default:
                    return null;
            }
        }

        public void StartActivity(Intent intent) => AndroidHost.StartActivity(intent);

        public void StartService(Intent service) => AndroidHost.StartService(service, false);

        public void StartForegroundService(Intent service) => AndroidHost.StartService(service, true);

        public bool StopService(Intent service) => AndroidHost.StopService(service.ComponentType);
    }

    /// <summary>Stand-in for Android.Content.ContentResolver: only passed on to Settings.Secure.</summary>
    public sealed class ContentResolver
    {
    }
}
