using System;
using System.Text;
using System.Threading.Tasks;
using GarreTra.Toys.Base;
using GarreTra.Toys.Contracts;
using GarreTra.Tools;
using GarreTra.User;

namespace GarreTra.Toys.Platforms
{
    /// <summary>
    /// A Lovense vibrator driven over its serial (UART style) service with ASCII commands such as
    /// "Vibrate:10;". Subclasses match their advertised "LVS-" names.
    /// </summary>
    public abstract class VibratingBluetoothLovenseToyBase : BluetoothToyBase, IVibratingToy
    {
        public static readonly Guid LovenseServiceGuid = Guid.Parse("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid LovenseTxGuid = Guid.Parse("6e400002-b5a3-f393-e0a9-e50e24dcca9e");

        protected VibratingBluetoothLovenseToyBase(string name, (int Min, int Max) vibrationStrengthRange)
        : base(
            name: name,
            displayName: name,
            serviceGuid: LovenseServiceGuid,
            mainCharacteristicGuid: LovenseTxGuid
        )
        {
            VibrationStrengthRange = vibrationStrengthRange;

            VibrationIntensity = ((IVibratingToy)this).CreateVibrationIntensitySetting();
            VibrationMode = ((IVibratingToy)this).CreateVibrationModeSetting();

            settings.Add(VibrationIntensity);
            settings.Add(VibrationMode);
        }

        public (int Min, int Max) VibrationStrengthRange { get; }
        public RangeDoubleSetting VibrationIntensity { get; }
        public EnumSetting<VibrationMode> VibrationMode { get; }

        public override async Task StopAsync()
        {
            await VibrateAsync(0);
        }

        public override async Task SayHelloAsync()
        {
            await VibrateAsync(0.5);
            await Task.Delay(TimeSpan.FromMilliseconds(250));
            await VibrateAsync(0);
        }

        public async ValueTask VibrateAsync(double strength)
        {
            if (isDisposed)
                return;

            // Strength 0 to 1 becomes a whole level in the range, e.g. 0.5 with 0..20 gives
            // "Vibrate:10;". A level equal to the last one sent is skipped by WriteBufferAsync.
            var level = (int)Math.Round(MathExtensions.MapAndClamp(strength, 0, 1, VibrationStrengthRange.Min, VibrationStrengthRange.Max));
            await WriteBufferAsync(Encoding.ASCII.GetBytes($"Vibrate:{level};"));
        }
    }
}
