/*
 * Describes a vibrating device with levels 0–20, matched by advertised name prefix.
 */
using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    public sealed class LovenseCalor : VibratingBluetoothLovenseToyBase
    {
        public LovenseCalor()
        : base(
            name: "Lovense Calor",
            vibrationStrengthRange: (0, 20)
        )
        {
        }

        public override bool CanConnect(IDevice device)
        {
            // Returns false for a null device or name; otherwise it matches either prefix.
            return device is { Name: { } name } && (name.StartsWith("LVS-Calor") || name.StartsWith("LVS-T"));
        }
    }
}
