using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class LovenseMax2 : VibratingBluetoothLovenseToyBase
    {
        public LovenseMax2()
        : base(
            name: "Lovense Max 2",
            vibrationStrengthRange: (0, 20)
        )
        {
        }

        public override bool CanConnect(IDevice device)
        {
            // Also accepts names starting "LVS-B"; a null device or name never matches.
            return device is { Name: { } name } && (name.StartsWith("LVS-Max") || name.StartsWith("LVS-B"));
        }
    }
}
