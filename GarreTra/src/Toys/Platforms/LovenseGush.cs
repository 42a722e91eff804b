using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class LovenseGush : VibratingBluetoothLovenseToyBase
    {
        public LovenseGush()
        : base(
            name: "Lovense Gush",
            vibrationStrengthRange: (0, 20)
        )
        {
        }

        public override bool CanConnect(IDevice device)
        {
            // Also accepts names starting "LVS-ED"; a null device or name never matches.
            return device is { Name: { } name } && (name.StartsWith("LVS-Gush") || name.StartsWith("LVS-ED"));
        }
    }
}
