/*
 * Drives a device that has no position servo, only a vacuum and a solenoid, each on its own
 * characteristic and each taking a two-byte strength-and-duration command. ConnectAsync resolves
 * both characteristics, and BeginMoveAsync then picks one for each move, based on stroke
 * direction, the vacuum mode setting and the move's length and duration. StopAsync and
 * GoToBaseAsync send nothing.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Toys.Contracts;
using GarreTra.Toys.Base;
using GarreTra.Tools;
using GarreTra.User;

using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class KiirooPowerBlow : BasicBluetoothToyBase, IStrokingToy
    {
        public static readonly Guid ServiceGuid  = Guid.Parse("00001400-0000-1000-8000-00805f9b34fb");
        public static readonly Guid VacuumGuid   = Guid.Parse("00001401-0000-1000-8000-00805f9b34fb");
        public static readonly Guid SolenoidGuid = Guid.Parse("00001402-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Null until ConnectAsync resolves them, and again after Dispose.
        /// </summary>
        private ICharacteristic? vacuumChar;
        private ICharacteristic? solenoidChar;

        public override string Name => "PowerBlow";
        public override string DisplayName => "Kiiroo PowerBlow";

        public KiirooPowerBlow()
        {
            VacuumIntensity = new RangeDoubleSetting(
                key: "PowerBlowVacuumStrength",
                displayName: "Vacuum Strength",
                description: "Raise to increase the strength of the vacuum.",
                value: 1,
                min: 0,
                max: 1
            );

            VacuumMode = new EnumSetting<VacuumMode>(
                key: "PowerBlowVacuumMode",
                displayName: "Vacuum Mode",
                description: "Changes when the vacuum is applied.",
                value: GarreTra.Toys.VacuumMode.OnUpStroke
            );

            settings.Add(VacuumIntensity);
            settings.Add(VacuumMode);
        }

        public RangeDoubleSetting VacuumIntensity { get; }
        public EnumSetting<VacuumMode> VacuumMode { get; }

        public override bool CanConnect(IDevice device)
        {
            // Prefix match on "PowerBlow", so suffixed advertised names also match; a null name
            // gives false.
            return device.Name?.StartsWith(Name) ?? false;
        }

        public override async Task ConnectAsync(IDevice device, CancellationToken ct)
        {
            VerifyDeviceOrThrow(device);
            OnPropertyChanged(nameof(Name));
            // Cleared before reconnecting so characteristics from an earlier connection are not
            // reused.
            solenoidChar = null;
            vacuumChar = null;

            await DisconnectAsync();
            await ConnectDeviceAsync(device,ct);

            var services = await device.GetServicesAsync(ct);
            // A missing service or characteristic aborts the connect with ArgumentNullException.
            var mainService = services.FirstOrDefault(x => x.Id == ServiceGuid);
            if (mainService == null)
                throw new ArgumentNullException(nameof(mainService));

            vacuumChar = await mainService.GetCharacteristicAsync(VacuumGuid);
            if (vacuumChar == null)
                throw new ArgumentNullException(nameof(vacuumChar));

            solenoidChar = await mainService.GetCharacteristicAsync(SolenoidGuid);
            if (solenoidChar == null)
                throw new ArgumentNullException(nameof(solenoidChar));

            // The vacuum characteristic is handed to the base as the main one.
            await OnDeviceConnectedAsync(device, mainService, vacuumChar);
        }

        public override async Task SayHelloAsync()
        {
            // Strength 200 for 300 ms: the duration byte is 300 / 50 = 6.
            var buffer = CommandToBuffer(200, TimeSpan.FromMilliseconds(300));
            
            // Alternates vacuum and solenoid twice, 500 ms apart.
            await WriteBufferAsync(buffer, vacuumChar);
            await Task.Delay(500);

            await WriteBufferAsync(buffer, solenoidChar);
            await Task.Delay(500);
            
            await WriteBufferAsync(buffer, vacuumChar);
            await Task.Delay(500);
            
            await WriteBufferAsync(buffer, solenoidChar);
        }

        public async Task BeginMoveAsync(TimedPositionDelta move, double playbackSpeed)
        {
            // A disposed toy sends nothing.
            if (isDisposed)
                return;

            bool isLongEnough = move.AbsDistance > 0.1;
            bool isLessThan4s = move.Duration < TimeSpan.FromSeconds(4);
            bool isMoreThan120ms = move.Duration > TimeSpan.FromMilliseconds(120); // Minimum for the command

            // Vacuum is used only when the move's sign matches the mode (positive with OnUpStroke,
            // negative with OnDownStroke), the distance exceeds 0.1, and the duration is between
            // 120 ms and 4 s. Any other mode value never vacuums.
            bool shouldVacuum = (((move.Distance > 0)  && (this.VacuumMode.Value == GarreTra.Toys.VacuumMode.OnUpStroke)) ||
                                  ((move.Distance < 0) && (this.VacuumMode.Value == GarreTra.Toys.VacuumMode.OnDownStroke))) &&
                                 isLongEnough && isLessThan4s && isMoreThan120ms;

            if (shouldVacuum)
            {
                // Scales the intensity setting into a 0–255 strength byte.
                var strength = (byte)MathExtensions.MapAndClamp(this.VacuumIntensity, 0, 255);
                var buffer = CommandToBuffer(strength, move.Duration);
                await WriteBufferAsync(buffer, vacuumChar);
            }
            // Pulse the solenoid for the stroke instead
            else if (isMoreThan120ms)
            {
                // Moves that fail the vacuum test but last over 120 ms, such as a 5 s stroke,
                // pulse the solenoid at full strength 255; moves of 120 ms or less send nothing.
                var buffer = CommandToBuffer(255, move.Duration);
                await WriteBufferAsync(buffer, solenoidChar);
            }
        }

        public override Task StopAsync()
        {
            // Nothing we can do, the device will stop after the current vacuum sequence completes.
            return Task.CompletedTask;
        }

        public Task GoToBaseAsync()
        {
            // This device does not have a position servo
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            // The base is disposed first, then both characteristic references are dropped.
            base.Dispose();
            vacuumChar = null;
            solenoidChar = null;
        }

        private byte[] CommandToBuffer(byte strengthByte, TimeSpan duration)
        {
            // The duration is clamped to 0–12750 ms and sent in 50 ms units, truncated: 730 ms
            // becomes 14 (700 ms), and 20 s becomes 255.
            var totalMs = MathExtensions.Clamp(duration.TotalMilliseconds, 0, 255 * 50);
            var timeByte = (byte)(totalMs / 50);
            return new byte[] { strengthByte, timeByte };
        }
    }
}
