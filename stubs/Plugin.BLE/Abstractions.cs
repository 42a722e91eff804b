// Stand-in for Plugin.BLE's Plugin.BLE.Abstractions types (DeviceState, ScanMode, BluetoothState,
// ConnectParameters, DeviceConnectionException), with the real library's names, used by the simulated
// adapter of this stand-in.
using System;

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    public enum ScanMode
    {
        LowPower,
        LowLatency
    }

    public enum BluetoothState
    {
        Unavailable,
        On,
        Off
    }

    public struct ConnectParameters
    {
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    /// <summary>Thrown when a connect fails (Bluetooth off, device out of range, connect aborted).</summary>
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message)
        {
        }
    }
}
