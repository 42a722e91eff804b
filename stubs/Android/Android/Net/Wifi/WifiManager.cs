// Stand-in for Android.Net.Wifi.WifiManager and WifiInfo: the phone's Wi-Fi address is this machine's
// loopback address, given as Android gives it, an int holding the first octet in its lowest byte;
// with AndroidHost.WifiConnected false there is no connection and the address is 0.
using System.Net;

namespace Android.Net.Wifi
{
    public sealed class WifiManager
    {
        internal static readonly WifiManager Instance = new WifiManager();

        private WifiManager()
        {
        }

        public WifiInfo ConnectionInfo => new WifiInfo(AndroidHost.WifiConnected ? LittleEndian(IPAddress.Loopback) : 0);

        private static int LittleEndian(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            return bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24;
        }
    }

    public sealed class WifiInfo
    {
        internal WifiInfo(int ipAddress)
        {
            IpAddress = ipAddress;
        }

        public int IpAddress { get; }
    }
}
