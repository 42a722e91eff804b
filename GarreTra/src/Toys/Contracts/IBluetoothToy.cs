/*
 * Adds a Bluetooth link to a toy: optional DeviceId and Rssi, connect and disconnect events, and a
 * CanConnect check on a Plugin.BLE device before the cancellable ConnectAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Contracts
{
    public interface IBluetoothToy : IToy
    {
        Guid? DeviceId { get; }
        int? Rssi { get; }
        event EventHandler<IBluetoothToy>? DeviceConnected;
        event EventHandler<IBluetoothToy>? DeviceDisconnected;
        bool CanConnect(IDevice device);
        Task ConnectAsync(IDevice device, CancellationToken ct);
        Task DisconnectAsync();
        Task RefreshAsync();
    }
}
