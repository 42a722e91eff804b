/*
 * Gives a Bluetooth toy a fixed name, display name, service id and write-characteristic id, and
 * matches devices by name. ConnectAsync checks the device, drops any current link and connects. It
 * then finds that service and characteristic and hands them to OnDeviceConnectedAsync, releasing
 * the link if any of those steps fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE;

namespace GarreTra.Toys.Base
{
    public abstract class BluetoothToyBase : BasicBluetoothToyBase
    {
        protected BluetoothToyBase(string name, string displayName, Guid serviceGuid, Guid mainCharacteristicGuid)
        {
            Name = name;
            DisplayName = displayName;
            ServiceGuid = serviceGuid;
            WriteGuid = mainCharacteristicGuid;
        }

        public override string Name { get; }
        
        public override string DisplayName { get; }

        protected Guid ServiceGuid { get; }

        protected Guid WriteGuid { get; }

        public override bool CanConnect(Plugin.BLE.Abstractions.Contracts.IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            // Matching is an exact, case-sensitive comparison of the device name with Name.
            return device.Name == Name;
        }

        public override async Task ConnectAsync(Plugin.BLE.Abstractions.Contracts.IDevice device, CancellationToken ct)
        {
            VerifyDeviceOrThrow(device);

            // Any current link is dropped before connecting; a failure inside ConnectDeviceAsync
            // propagates directly, since it sits outside the try below.
            await DisconnectAsync();

            await ConnectDeviceAsync(device, ct);

            try
            {
                var mainService = await GetServiceAsync(device, ServiceGuid, ct);
                var writeChar = await GetCharacteristicAsync(device, mainService, WriteGuid);

                await OnDeviceConnectedAsync(device, mainService, writeChar);
            }
            catch (Exception)
            {
                // A connect that fails once the link is up lets the device go again, so it is not
                // left connected unused.
                await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
                throw;
            }
        }
    }
}
