using System;
using System.Threading.Tasks;

namespace GarreTra.System
{
    /// <summary>
    /// Checks, on each start and resume, what the app needs of the phone: the permissions,
    /// Bluetooth and Wi-Fi. What is missing is offered in an alert; the app runs on either way.
    /// </summary>
    public sealed class AppSystemRequirements
    {
        private readonly IDevice device;

        public AppSystemRequirements(IDevice device)
        {
            this.device = device ?? throw new ArgumentNullException(nameof(device));
        }

        public async Task VerifyAsync(Hardware.HardwareInfo info)
        {
            await device.RequestPermissions();

            if (!info.bluetooth && await App.Current.MainPage.DisplayAlert(
                "Bluetooth is turned off",
                "Turn on Bluetooth to connect your devices?",
                "Turn on",
                "Cancel"))
            {
                device.ToggleBluetoothAdapter(true);
            }

            if (!info.wifi && await App.Current.MainPage.DisplayAlert(
                "No Wi-Fi connection",
                "Connect to Wi-Fi to find the VR player. Open the Wi-Fi settings?",
                "Settings",
                "Cancel"))
            {
                device.OpenWiFiSettings();
            }
        }
    }
}
