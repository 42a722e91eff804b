using System;
using GarreTra.Toys.Base;
using GarreTra.Tools;

namespace GarreTra.Toys.Platforms
{
    public sealed class VorzeCycloneSa : RotatingBluetoothToyBase
    {
        public VorzeCycloneSa()
        : base(
            name: "CycSA",
            displayName: "Vorze A10 Cyclone SA",
            serviceGuid: Guid.Parse("40ee1111-63ec-4b7f-8ce7-712efd55b90e"),
            writeGuid: Guid.Parse("40ee2222-63ec-4b7f-8ce7-712efd55b90e"),
            speedRange: (0, 100)
        )
        {
        }

        public override double PredictVelocity(TimedPositionDelta move, double playbackSpeed)
        {
            var abs = move.AbsDistance;

            if (abs <= 0)
                return 0;

            // A full stroke in 250 ms or less turns at full speed; up strokes turn one way and
            // down strokes the other.
            var seconds = move.Duration.TotalSeconds / playbackSpeed;
            var speed = MathExtensions.Clamp(abs / seconds / 4, 0, 1);

            return move.Distance > 0 ? speed : -speed;
        }

        protected override byte[] CommandToBuffer(byte direction, byte speed)
        {
            // Device 0x01 (Cyclone), rotate command 0x01, then the direction in the top bit and
            // the speed below it.
            return new byte[] { 0x01, 0x01, (byte)((direction << 7) | speed) };
        }
    }
}
