/*
 * Holds app-wide static values for the partial App class (a user-agent suffix, deeplink scheme
 * strings, a shared lock object) plus a helper that replaces the root page.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using GarreTra.User;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra
{
    public partial class App
    {
        /// <summary>
        /// Combines the VERSION constant with the running platform name into one string.
        /// </summary>
        public static readonly string UserAgentSuffix =
            $"GarreTra/{VERSION} ({DeviceInfo.Platform})";

        public static readonly string DeeplinkScheme = "garretra";
        public static readonly string DeeplinkSchemeWithUri = "garretra";

        private static readonly object LockObject = new object();

        private void NavigateToPage(Page page)
        {
            // The returned task is not awaited, so the caller continues before MainPage actually
            // changes.
            Device.InvokeOnMainThreadAsync(() => MainPage = page);
        }
    }
}
