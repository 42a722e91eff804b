// Stand-in for Android.Bluetooth.BluetoothAdapter: the phone's one adapter is the Plugin.BLE stand-in's
// simulated Bluetooth. IsEnabled is its state being On; Enable and Disable turn it on and off (with
// the events the Plugin.BLE stand-in raises); with Bluetooth Unavailable there is no adapter (null).
using Plugin.BLE;
using Plugin.BLE.Abstractions;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        private static readonly BluetoothAdapter Instance = new BluetoothAdapter();

        private BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter =>
            CrossBluetoothLE.Current.State == BluetoothState.Unavailable ? null : Instance;

        public bool IsEnabled => CrossBluetoothLE.Current.State == BluetoothState.On;

        public bool Enable()
        {
            AndroidHost.Print("Bluetooth adapter enabled");
            BleSimulator.SetState(BluetoothState.On);
            return true;
        }

        public bool Disable()
        {
            AndroidHost.Print("Bluetooth adapter disabled");
            BleSimulator.SetState(BluetoothState.Off);
            return true;
        }
    }
}
