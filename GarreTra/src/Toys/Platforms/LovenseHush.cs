using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class LovenseHush : VibratingBluetoothLovenseToyBase
    {
        public LovenseHush()
        : base(
            name: "Lovense Hush",
            vibrationStrengthRange: (0, 20)
        )
        {
        }

        public override bool CanConnect(IDevice device)
        {
            // Also accepts names starting "LVS-Z"; a null device or name never matches.
            return device is { Name: { } name } && (name.StartsWith("LVS-Hush") || name.StartsWith("LVS-Z"));
        }
    }
}
