/*
 * Holds the shared Bluetooth LE connection state for a toy: the connected device, its service and
 * write characteristic, and observable DeviceId, Rssi and State properties. Subclasses find the
 * service and characteristic and hand them to OnDeviceConnectedAsync. That method clears any
 * earlier link, stores the new ones and calls RefreshAsync, so State is Connected before the
 * AfterDeviceConnectedAsync hook runs. State and Rssi are set only in RefreshAsync, from Device,
 * and the State setter raises DeviceConnected or DeviceDisconnected. Commands go through
 * WriteBufferAsync, which drops writes while not connected and skips a buffer equal to the last
 * one written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Toys.Contracts;
using GarreTra.User;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Base
{
    public abstract class BasicBluetoothToyBase : BindingsNotifierObject, IBluetoothToy
    {
        /// <summary>
        /// Static, so only one write runs at a time across every toy instance, not just within one;
        /// it also guards the compare-and-write of LastBuffer.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new(1, 1);

        protected bool isDisposed;
        private Guid? deviceId;
        private int? rssi;

        private DeviceState state;

        protected List<ISettingContainer> settings = new();

        /// <summary>
        /// The last buffer written successfully; WriteBufferAsync compares new buffers with it by
        /// content to skip repeats.
        /// </summary>
        protected byte[] LastBuffer = Array.Empty<byte>();

        private static IAdapter CurrentAdapter => CrossBluetoothLE.Current.Adapter;

        protected BasicBluetoothToyBase()
        {
            // The key is prefixed with the runtime type name, so each concrete toy class stores
            // its own edging setting.
            EdgingIntensity = new RangeDoubleSetting(GetType().Name + ".EdgingMultiplier", "Edging Mode Intensity",
                "Adjust to change the intensity during edging mode.", 0.6, 0, 1);

            settings.Add(EdgingIntensity);
        }

        public RangeDoubleSetting EdgingIntensity { get; }
        
        /// <summary>
        /// A rolling window of the last 32 RSSI readings, oldest first; UpdateRssiAsync drops index
        /// 0 and appends one, so the count stays at 32.
        /// </summary>
        public List<int> RssiValues { get; private set; } = Enumerable.Repeat(0, 32).ToList();

        public abstract string Name { get; }

        public abstract string DisplayName { get; }

        public event EventHandler<IBluetoothToy> DeviceConnected;
        public event EventHandler<IBluetoothToy> DeviceDisconnected;

        protected IDevice Device { get; private set; }

        protected IService DeviceService { get; private set; }

        protected ICharacteristic DeviceWrite { get; private set; }

        public Guid? DeviceId
        {
            get => deviceId;
            private set => SetProperty(ref deviceId, value);
        }

        public int? Rssi
        {
            get => rssi;
            private set => SetProperty(ref rssi, value);
        }

        public DeviceState State
        {
            get => state;
            // SetProperty is given OnDeviceStateChanged as its callback, so State changes reach
            // the event dispatch below.
            private set => SetProperty(ref state, value, OnDeviceStateChanged);
        }

        public IReadOnlyList<ISettingContainer> Settings => settings.AsReadOnly();

        private void OnDeviceStateChanged()
        {
            // Entering Connected raises DeviceConnected and resets the RSSI window to 32 zeros, so
            // readings from an earlier link don't carry over; Disconnected raises
            // DeviceDisconnected, and other states raise nothing.
            switch (State)
            {
                case DeviceState.Connected:
                    DeviceConnected?.Invoke(this, this);
                    RssiValues = Enumerable.Repeat(0, 32).ToList();
                    break;
                case DeviceState.Disconnected:
                    DeviceDisconnected?.Invoke(this, this);
                    break;
            }
        }

        public abstract bool CanConnect(IDevice device);

        public abstract Task ConnectAsync(IDevice device, CancellationToken ct);

        public abstract Task SayHelloAsync();

        public abstract Task StopAsync();

        /// <summary>
        /// Works with no device as well: it still clears the service and characteristic and
        /// refreshes, which sets State to Disconnected because Device is then null.
        /// </summary>
        public virtual async Task DisconnectAsync()
        {
            if (Device != null)
            {
                await CurrentAdapter.DisconnectDeviceAsync(Device);
                Device?.Dispose();
            }

            DeviceService?.Dispose();

            Device = null;
            DeviceService = null;
            DeviceWrite = null;

            await RefreshAsync();
        }

        protected static async Task ConnectDeviceAsync(IDevice device, CancellationToken ct)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            await CurrentAdapter.ConnectToDeviceAsync(device, default(ConnectParameters), ct);

            // The state is checked after the adapter call, and anything other than Connected
            // becomes an exception, so callers only continue with a connected device.
            if (device.State != DeviceState.Connected)
            {
                throw new InvalidOperationException($"[{device.Name}] Failed to connect device.");
            }
        }

        protected static async Task<IService> GetServiceAsync(IDevice device, Guid id, CancellationToken ct)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            // A null service becomes an exception naming the device and the id, so callers never
            // get null back; the characteristic lookup below does the same.
            var service = await device.GetServiceAsync(id, ct);
            if (service == null)
            {
                throw new InvalidOperationException($"[{device.Name}] Failed to get service: {id}");
            }

            return service;
        }

        protected static async Task<ICharacteristic> GetCharacteristicAsync(IDevice device, IService service, Guid id)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            var ch = await service.GetCharacteristicAsync(id);
            if (ch == null)
            {
                throw new InvalidOperationException($"[{device.Name}] Failed to get characteristic: {id}");
            }

            return ch;
        }

        protected async Task OnDeviceConnectedAsync(IDevice device, IService service, ICharacteristic write)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (write == null)
            {
                throw new ArgumentNullException(nameof(write));
            }

            // Clears any earlier link first; the new device, service and characteristic are stored
            // after that, so DisconnectAsync does not dispose them.
            await DisconnectAsync();

            Device = device;
            DeviceId = device.Id;
            DeviceService = service;
            DeviceWrite = write;
            // A new link has had no write yet, so its first command is never skipped as a repeat.
            LastBuffer = Array.Empty<byte>();

            // The refresh reads State from the new device, and the hook runs after it, so writes
            // made by the hook pass WriteBufferAsync's Connected check.
            await RefreshAsync();
            await AfterDeviceConnectedAsync();
        }

        protected virtual Task AfterDeviceConnectedAsync()
        {
            return Task.CompletedTask;
        }

        protected async Task WriteBufferAsync(byte[] buffer, ICharacteristic characteristic = null)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (buffer.Length == 0)
            {
                throw new ArgumentException("Empty buffer", nameof(buffer));
            }

            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            // Defaults to the stored write characteristic; if there is none, or State is not
            // Connected, the call returns without writing or throwing.
            characteristic ??= DeviceWrite;
            if (characteristic == null)
            {
                return;
            }

            // State is the value cached by the last RefreshAsync, not a live read from the device.
            if (State != DeviceState.Connected)
            {
                return;
            }

            await Semaphore.WaitAsync();
            try
            {
                // Compared by content inside the lock, so two concurrent identical commands
                // produce a single write.
                if (buffer.SequenceEqual(LastBuffer))
                {
                    return; // No point to write same value
                }

                if (!await characteristic.WriteAsync(buffer))
                {
                    throw new Exception("Failed to write position.");
                }

                // Updated only after a successful write, so a buffer that failed is sent again if
                // it is retried.
                LastBuffer = buffer;
            }
            catch (Exception)
            {
                // Refreshes before rethrowing, so State reflects the device after a failed write.
                await RefreshAsync();
                throw;
            }
            finally
            {
                // Released on every path, including the early return for a duplicate buffer.
                Semaphore.Release();
            }
        }

        private async Task UpdateRssiAsync()
        {
            if (Device?.State == DeviceState.Connected)
            {
                await Device.UpdateRssiAsync();
                RssiValues.RemoveAt(0);
                RssiValues.Add(Device.Rssi);
                OnPropertyChanged(nameof(RssiValues));
            }
        }

        public async Task RefreshAsync()
        {
            // The RSSI update gets at most 1000 ms; if it takes longer, the properties are set
            // from the current values and the update keeps running on its own.
            var wait = UpdateRssiAsync();
            await Task.WhenAny(wait, Task.Delay(1000));

            DeviceId = Device?.Id;
            Rssi = Device?.Rssi;
            // With no device, State becomes Disconnected and DeviceId and Rssi become null.
            State = Device?.State ?? DeviceState.Disconnected;
        }

        protected void VerifyDeviceOrThrow(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            // CanConnect decides which devices match this toy; a mismatch throws with both names
            // in the message.
            if (!CanConnect(device))
            {
                throw new ArgumentException($"Invalid device received: '{device.Name}', expected: '{Name}'",
                    nameof(device));
            }
        }

        /// <summary>
        /// Disconnects and then sets isDisposed; an exception from the disconnect is swallowed and
        /// leaves isDisposed false, so a later call tries again.
        /// </summary>
        public virtual async void Dispose()
        {
            try
            {
                if (!isDisposed)
                {
                    await DisconnectAsync();
                    isDisposed = true;
                }
            }
            catch (Exception)
            {
                // NOOP
            }
        }

        ~BasicBluetoothToyBase()
        {
            Dispose();
        }
    }
}
