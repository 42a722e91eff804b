/*
 * Drives a vibration-only device with integer levels 0–9. VibrateAsync shapes the requested
 * strength with a sine curve, maps it onto that range, rounds it up, and writes a three-byte frame
 * only when the level differs from the last one. StopAsync and the hello pattern are built on it.
 */
using System;
using System.Buffers;
using System.Threading.Tasks;
using GarreTra.Toys.Base;
using GarreTra.Toys.Contracts;
using GarreTra.Tools;
using GarreTra.User;

using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class KiirooSoloInteractive : BluetoothToyBase, IVibratingToy
    {
        public (int Min, int Max) VibrationStrengthRange { get; } = (0, 9);

        public KiirooSoloInteractive()
        : base(
            name: "Pulse Interactive",
            displayName: "Kiiroo SOLO Interactive",
            serviceGuid: Guid.Parse("00001900-0000-1000-8000-00805f9b34fb"),
            mainCharacteristicGuid: Guid.Parse("00001902-0000-1000-8000-00805f9b34fb")
        )
        {
            // The cast is needed to reach the IVibratingToy helper methods from inside the class.
            VibrationIntensity = ((IVibratingToy)this).CreateVibrationIntensitySetting();
            VibrationMode = ((IVibratingToy)this).CreateVibrationModeSetting();

            settings.Add(VibrationIntensity);
            settings.Add(VibrationMode);
        }
        public RangeDoubleSetting VibrationIntensity { get; }
        public EnumSetting<VibrationMode> VibrationMode { get; }

        public override async Task StopAsync()
        {
            await VibrateAsync(0);
        }

        public override async Task SayHelloAsync()
        {
            var duration = TimeSpan.FromMilliseconds(250);
            // 0.5 becomes sin(π/4) ≈ 0.707, which maps to 6.36 and rounds up to level 7.
            await VibrateAsync(0.5);
            await Task.Delay(duration);
            
            await VibrateAsync(0);
            await Task.Delay(duration);
            
            await VibrateAsync(0.5);
            await Task.Delay(duration);
            
            await VibrateAsync(0);
        }

        /// <summary>
        /// Starts at 0, so an initial VibrateAsync(0) writes nothing.
        /// </summary>
        private int lastVibration = 0;
        public async ValueTask VibrateAsync(double strength)
        {
            if (isDisposed)
                return;
            
            // Shape the curve with sin(x * PI / 2)
            strength = Math.Sin(strength * Math.PI / 2); 
            
            var strengthMapped = MathExtensions.MapAndClamp(strength, 0, 1, this.VibrationStrengthRange.Min, this.VibrationStrengthRange.Max);
            // Ceiling makes any positive shaped strength at least level 1.
            var strengthRounded = (int)Math.Ceiling(strengthMapped);

            if (strengthRounded != lastVibration)
            {
                // Two fixed bytes followed by the level.
                await WriteBufferAsync(new byte[] { 0x02, 0x02, (byte)strengthRounded }, null);
            }
            
            // Set only after the write returns, so a write that throws leaves the old level and
            // the next call retries.
            lastVibration = strengthRounded;
        }
    }
}
