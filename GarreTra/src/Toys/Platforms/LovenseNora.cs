using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class LovenseNora : VibratingBluetoothLovenseToyBase
    {
        public LovenseNora()
        : base(
            name: "Lovense Nora",
            vibrationStrengthRange: (0, 20)
        )
        {
        }

        public override bool CanConnect(IDevice device)
        {
            // Also accepts names starting "LVS-A"; a null device or name never matches.
            return device is { Name: { } name } && (name.StartsWith("LVS-Nora") || name.StartsWith("LVS-A"));
        }
    }
}
