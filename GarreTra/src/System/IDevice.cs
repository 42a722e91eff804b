/*
 * Host platform services: unique id, IP address, permissions, Bluetooth toggle and Wi-Fi settings.
 */
using System.Threading.Tasks;

namespace GarreTra.System
{
    public interface IDevice
    {
        string GetUniqueId();
        string GetIPAddress();
        Task<bool> RequestPermissions();
        void ToggleBluetoothAdapter(bool enabled);
        void OpenWiFiSettings();
    }
}
