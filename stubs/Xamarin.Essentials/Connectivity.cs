// Stand-in for Xamarin.Essentials.Connectivity: ConnectivityChanged, raised by the stand-in's own
// OnConnectivityChanged, which the Android stand-in calls on its main looper when its Wi-Fi connection
// changes, as a phone's connectivity broadcast would. Handlers read the new state from the platform.
using System;

namespace Xamarin.Essentials
{
    public static class Connectivity
    {
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>Stand-in's own: tells the handlers that the network connection changed.</summary>
        public static void OnConnectivityChanged() => ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs());
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
    }
}
