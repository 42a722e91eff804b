/*
 * Holds one snapshot of Wi-Fi and Bluetooth availability. The snapshot is read at construction,
 * then refreshed by two platform events and by GetInfoAsync. Each refresh passes through Update,
 * which swaps the snapshot under a lock and raises StateChanged only when a flag differs, so the
 * first reading never raises it.
 */
using System;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Essentials;

namespace GarreTra.System
{
    /// <summary>
    /// Tracks whether Wi-Fi and Bluetooth are available and tells each change through StateChanged.
    /// </summary>
    public sealed class Hardware
    {
        public struct HardwareInfo
        {
            public bool wifi;
            public bool bluetooth;

            /// <summary>
            /// True when both Wi-Fi and Bluetooth are available.
            /// </summary>
            public static implicit operator bool(HardwareInfo info) => info.wifi && info.bluetooth;
        }

        private readonly IDevice device;
        private readonly object statusLock = new();
        /// <summary>
        /// Guarded by statusLock; Status hands out a copy of the struct.
        /// </summary>
        private HardwareInfo status;

        public event EventHandler<HardwareInfo> StateChanged = delegate { };

        public Hardware(IDevice device)
        {
            this.device = device ?? throw new ArgumentNullException(nameof(device));

            status = new HardwareInfo { wifi = HasWifi(), bluetooth = CrossBluetoothLE.Current.State == BluetoothState.On };
            CrossBluetoothLE.Current.StateChanged += BluetoothStateChanged;
            Connectivity.ConnectivityChanged += ConnectivityChanged;
        }

        public HardwareInfo Status
        {
            get
            {
                lock (statusLock)
                {
                    return status;
                }
            }
        }

        /// <summary>
        /// Polls both sources now rather than trusting the snapshot, and also raises StateChanged
        /// if either has moved; the task is already complete when returned.
        /// </summary>
        public Task<HardwareInfo> GetInfoAsync()
        {
            return Task.FromResult(Update(HasWifi(), CrossBluetoothLE.Current.State == BluetoothState.On));
        }

        private void BluetoothStateChanged(object sender, BluetoothStateChangedArgs args)
        {
            // Only the Bluetooth flag comes from the event; Wi-Fi keeps its last value.
            Update(Status.wifi, args.NewState == BluetoothState.On);
        }

        private void ConnectivityChanged(object sender, ConnectivityChangedEventArgs args)
        {
            // The event does not decide Wi-Fi itself; the IP address is read again and Bluetooth
            // is kept.
            Update(HasWifi(), Status.bluetooth);
        }

        /// <summary>
        /// An IP address means Wi-Fi is connected.
        /// </summary>
        private bool HasWifi() => !string.IsNullOrEmpty(device.GetIPAddress());

        private HardwareInfo Update(bool wifi, bool bluetooth)
        {
            HardwareInfo info = new() { wifi = wifi, bluetooth = bluetooth };
            bool changed;
            lock (statusLock)
            {
                changed = status.wifi != wifi || status.bluetooth != bluetooth;
                status = info;
            }

            // Raised after the lock is released, so handlers run without holding it.
            if (changed)
            {
                StateChanged(this, info);
            }

            return info;
        }
    }
}
