/*
 * Provides Android device functions and registers itself with the Xamarin.Forms DependencyService
 * through the assembly attribute. It reads the Wi-Fi IPv4 address, asks for the camera and
 * Bluetooth permissions with an explanatory alert shown first, switches the Bluetooth adapter,
 * opens the system Wi-Fi settings, and returns a device id. The methods share no state and can be
 * called in any order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views.InputMethods;
using GarreTra.System;
using Java.Math;
using Java.Net;
using Xamarin.Essentials;
using Environment = Android.OS.Environment;
using Uri = Android.Net.Uri;

[assembly: Xamarin.Forms.Dependency(typeof(GarreTra.AndroidOS.AndroidDevice))]

namespace GarreTra.AndroidOS
{
    public sealed class AndroidDevice : IDevice
    {
        public string GetIPAddress()
        {
            // Any failure here returns null instead of throwing, including a missing Wi-Fi service
            // (the `as` cast gives null) or an address that InetAddress rejects.
            try
            {
                var wifiManager = Application.Context.GetSystemService(Context.WifiService) as Android.Net.Wifi.WifiManager;
                var address = BigInteger.ValueOf(wifiManager.ConnectionInfo.IpAddress).ToByteArray();
                Array.Reverse(address);
                return InetAddress.GetByAddress(address).HostAddress;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<bool> RequestPermissions()
        {   
            // The camera result is ignored, so only the Bluetooth or location answer decides the
            // returned value.
            await RequestPermission<Permissions.Camera>("Camera", "Please grant access to the Camera if you want to use Passthrough (AR)");
            
            // From Android 12 (S) Bluetooth needs the scan and connect runtime permissions; older
            // versions ask for location instead.
            return Build.VERSION.SdkInt >= BuildVersionCodes.S
                ? await RequestPermission<BluetoothConnectPermission>("Bluetooth", "Please grant access to Bluetooth if you want to connect Bluetooth devices")
                : await RequestPermission<Permissions.LocationWhenInUse>("Location", "Please grant access to Location if you want to connect Bluetooth devices");
        }

        /// <summary>
        /// Shows the alert and waits for "Ok" before the system prompt, and does so on every call
        /// while the permission is not granted. Returns true only when the final status is Granted.
        /// </summary>
        static async Task<bool> RequestPermission<T>(string title, string message) where T : Permissions.BasePermission, new()
        {
            var status = await Permissions.CheckStatusAsync<T>();

            if (status != PermissionStatus.Granted)
            {
                await App.Current.MainPage.DisplayAlert(title, message, "Ok");
                status = await Permissions.RequestAsync<T>();
            }

            return status == PermissionStatus.Granted;
        }

        public void ToggleBluetoothAdapter(bool enabled)
        {
            var adapter = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;

            // Devices without Bluetooth have no default adapter, so this throws rather than
            // returning.
            if (adapter == null)
            {
                throw new NullReferenceException("Bluetooth device unavailable");
            }

            // Returns early when the adapter is already in the requested state, so repeated calls
            // do nothing.
            if (adapter.IsEnabled == enabled)
            {
                return;
            }

            if (adapter.IsEnabled)
            {
                adapter.Disable();
            }
            else
            {     
                adapter.Enable();
            }
        }

        public void OpenWiFiSettings()
        {
            var context = global::Android.App.Application.Context;

            var wifiIntent = new Intent("android.settings.WIFI_SETTINGS");
            // NewTask is needed because the activity is started from the application context
            // rather than from an Activity.
            wifiIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop);
            context.StartActivity(wifiIntent);
        }

        public string GetUniqueId()
        {
            var id = Build.Serial;

            // Falls back to the Android ID when the serial is blank, "unknown" or "0". If that
            // lookup throws, the original serial value is returned unchanged.
            if (string.IsNullOrWhiteSpace(id) || id == "unknown" || id == "0")
            {
                try
                {
                    id = Settings.Secure.GetString(global::Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
                }
                catch (Exception)
                {
                }
            }

            return id;
        }

        /// <summary>
        /// Asks for the scan and connect permissions together as runtime permissions; it is used
        /// only on Android 12 and later.
        /// </summary>
        internal class BluetoothConnectPermission : Permissions.BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions
            {
                get
                {
                    var list = new global::System.Collections.Generic.List<(string androidPermission, bool isRuntime)>();
                    list.Add((global::Android.Manifest.Permission.BluetoothScan, true));
                    list.Add((global::Android.Manifest.Permission.BluetoothConnect, true));
                    return list.ToArray();
                }
            }
        }
    }
}
