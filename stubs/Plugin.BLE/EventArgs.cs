// Stand-in for Plugin.BLE's event arguments in Plugin.BLE.Abstractions.EventArgs, as the real library
// has them; raised by the simulated adapter and CrossBluetoothLE.Current.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : global::System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    public class BluetoothStateChangedArgs : global::System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState newState)
        {
            NewState = newState;
        }

        public BluetoothState NewState { get; }
    }
}
