using System;
using GarreTra.Toys.Base;
using GarreTra.Tools;

namespace GarreTra.Toys.Platforms
{
    public sealed class VorzePistonSa : PistonBluetoothToyBase
    {
        public VorzePistonSa()
        : base(
            name: "VorzePiston",
            displayName: "Vorze Piston SA",
            serviceGuid: Guid.Parse("40ee1111-63ec-4b7f-8ce7-712efd55b90e"),
            mainCharacteristicGuid: Guid.Parse("40ee2222-63ec-4b7f-8ce7-712efd55b90e"),
            positionRange: (0, 200),
            speedRange: (0, 100)
        )
        {
        }

        protected override double PredictSpeed(TimedPositionDelta move, double playbackSpeed)
        {
            var abs = move.AbsDistance;

            if (abs <= 0)
                return 0;

            // A full stroke in 250 ms or less runs at full speed, e.g. half a stroke in 500 ms
            // gives 0.25.
            var seconds = move.Duration.TotalSeconds / playbackSpeed;
            return MathExtensions.Clamp(abs / seconds / 4, 0, 1);
        }

        protected override byte[] CommandToBuffer(byte position, byte speed)
        {
            // Linear command 0x03, then position, then speed.
            return new byte[] { 0x03, position, speed };
        }
    }
}
