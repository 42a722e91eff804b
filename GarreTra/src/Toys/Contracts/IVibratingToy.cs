/*
 * Describes a vibrating toy and provides default methods that create its intensity and mode
 * settings, keyed by the implementing class's runtime type name.
 */
using System.Threading.Tasks;
using GarreTra.User;

namespace GarreTra.Toys.Contracts
{
    public interface IVibratingToy : IToy
    {
        ValueTask VibrateAsync(double strength);

        RangeDoubleSetting VibrationIntensity { get; }

        EnumSetting<VibrationMode> VibrationMode { get; }

        RangeDoubleSetting CreateVibrationIntensitySetting()
        {
            return new RangeDoubleSetting(
                $"{GetType().Name}.VibrationIntensity", "Vibration Intensity", "Adjust to change the intensity during normal playback.", 1, 0,
                1);
        }

        EnumSetting<VibrationMode> CreateVibrationModeSetting()
        {
            return new EnumSetting<VibrationMode>($"{GetType().Name}.VibrationMode", "Vibration Mode",
                "Changes the way strokes are converted to vibrations.", Toys.VibrationMode.Position);
        }
    }
}
