/*
 * Connects through the base class and then writes one zero byte to the command characteristic to
 * activate the device. Speed comes from a power-law fit of distance per millisecond, and each
 * command is two bytes, position then speed.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Toys.Base;
using GarreTra.Tools;

using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class KiirooLaunch : PistonBluetoothToyBase
    {
        public static readonly Guid CommandGuid   = Guid.Parse("88f80583-0000-01e6-aace-0002a5d5c51b");
        
        public KiirooLaunch()
        : base(
            name: "Launch",
            displayName: "Fleshlight Launch",
            serviceGuid: Guid.Parse("88f80580-0000-01e6-aace-0002a5d5c51b"),
            mainCharacteristicGuid: Guid.Parse("88f80581-0000-01e6-aace-0002a5d5c51b"),
            positionRange: (0, 99),
            speedRange: (0, 99),
            isInverted: false
        )
        {
        }

        public override async Task ConnectAsync(IDevice device, CancellationToken ct)
        {
            await base.ConnectAsync(device, ct);
            // Runs only after the base connect, because initialization needs DeviceService and
            // throws without it.
            await InitializeAsync(Device!, ct); // Activate the device
        }

        private async Task InitializeAsync(IDevice device, CancellationToken ct)
        {
            if (DeviceService == null)
                throw new InvalidOperationException($"[{device.Name}] Can not initialize without main service.");

            var characteristic = await GetCharacteristicAsync(device, DeviceService, CommandGuid);
            // new byte[1] is a single zero byte; a write that reports failure throws.
            if (!await characteristic.WriteAsync(new byte[1], ct))
                throw new InvalidOperationException($"[{device.Name}] Failed to initialize.");
        }

        protected override double PredictSpeed(TimedPositionDelta move, double playbackSpeed)
        {
            // Playback speed shortens the move: 500 ms at playback 2.0 gives 250 ms.
            var ts  = move.Duration / playbackSpeed;
            var abs = move.AbsDistance;

            // A zero-distance move returns 0 before any division.
            if (abs <= 0)
                return 0;

            var x = abs / ts.TotalMilliseconds;
            // Example: AbsDistance 0.5 over 250 ms gives x = 0.002, x^1.28 ≈ 0.000351, times 1182
            // ≈ 0.415, plus 0.042 ≈ 0.457; the result is clamped to 0–1.
            return MathExtensions.Clamp(0.042 + 1182 * Math.Pow(x, 1.28), 0.0, 1.0);
        }

        protected override byte[] CommandToBuffer(byte position, byte speed)
        {
            return new byte[] { position, speed };
        }
    }
}
