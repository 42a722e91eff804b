/*
 * Turns stroke moves into position-and-speed commands for a linear toy. BeginMoveAsync narrows
 * each move to the user's stroking range and asks the subclass for a 0–1 speed through
 * PredictSpeed. It then maps position and speed to bytes with the device's ranges and writes the
 * buffer that CommandToBuffer builds.
 */
using System;
using System.Threading.Tasks;
using GarreTra.Tools;
using GarreTra.Toys.Contracts;
using GarreTra.User;
using Plugin.BLE;

namespace GarreTra.Toys.Base
{
    public abstract class PistonBluetoothToyBase : BluetoothToyBase, IStrokingToy
    {
        protected abstract double PredictSpeed(TimedPositionDelta move, double playbackSpeed);

        protected abstract byte[] CommandToBuffer(byte position, byte speed);

        protected PistonBluetoothToyBase(
            string name,
            string displayName,
            Guid serviceGuid,
            Guid mainCharacteristicGuid,
            (int Min, int Max) positionRange,
            (int Min, int Max) speedRange,
            bool isInverted = false) :
            base(name, displayName, serviceGuid, mainCharacteristicGuid)
        {
            PositionRange = positionRange;
            SpeedRange = speedRange;
            IsInverted = isInverted;

            // Added to the shared settings list, keyed by the concrete type name, alongside the
            // edging setting from the base class.
            UserRange = new LowerUpperDoubleSetting(GetType().Name + ".UserRange", "Stroking Range",
                "Changes the targeted stroking range.", 0d, 1d);

            settings.Add(UserRange);
        }

        public LowerUpperDoubleSetting UserRange { get; }

        public (int Min, int Max) PositionRange { get; }

        public (int Min, int Max) SpeedRange { get; }

        public bool IsInverted { get; }

        public override async Task SayHelloAsync()
        {
            var pos0 = new TimedPosition(TimeSpan.Zero, 0d);
            var pos1 = new TimedPosition(TimeSpan.FromMilliseconds(500), 0.5d);
            var pos2 = new TimedPosition(TimeSpan.FromMilliseconds(1000), 0d);

            // Two legs, out to 0.5 over 500 ms and then back to 0; each is started and then
            // awaited for its Duration before the next one.
            var move1 = pos1 - pos0;
            var move2 = pos2 - pos1;

            await BeginMoveAsync(move1, 1);
            await Task.Delay(move1.Duration);
            await BeginMoveAsync(move2, 1);
            await Task.Delay(move2.Duration);
        }

        public async Task GoToBaseAsync()
        {
            // Uses input 0 and a fixed speed of 0.25 on the 0–1 scale, and leaves out the user's
            // stroking range.
            var pos = MapPosition(0);
            var speed = MapSpeed(0.25);
            var buffer = CommandToBuffer(pos, speed); // Move this position directy - without prediction
            await WriteBufferAsync(buffer);
        }

        public async Task BeginMoveAsync(TimedPositionDelta move, double playbackSpeed)
        {
            // Unlike WriteBufferAsync, a disposed toy returns here without throwing.
            if (isDisposed)
            {
                return;
            }

            move = move.MapRange(UserRange);

            var position = move.To.Position;
            var speed = PredictSpeed(move, playbackSpeed);

            var pos = MapPosition(position);
            var rawSpeed = MapSpeed(speed);
            // A speed that maps to byte 0 sends nothing, so the toy keeps its last command.
            if (rawSpeed == 0)
            {
                return;
            }

            var buffer = CommandToBuffer(pos, rawSpeed);

            await WriteBufferAsync(buffer);
        }

        /// <summary>
        /// Pistons have no stop command; the call completes without writing anything.
        /// </summary>
        public override Task StopAsync()
        {
            return Task.CompletedTask;
        }

        protected byte MapPosition(double pos)
        {
            // Swapping the input bounds when IsInverted reverses the direction, so input 1 rather
            // than 0 is paired with PositionRange.Min.
            var maxIn = IsInverted ? 0 : 1;
            var minIn = IsInverted ? 1 : 0;

            // The result is cast to byte, so PositionRange has to lie within 0–255 for values to
            // come through unchanged; the same holds for SpeedRange below.
            return (byte) MathExtensions.MapAndClamp(pos, minIn, maxIn, PositionRange.Min, PositionRange.Max);
        }

        protected byte MapSpeed(double speed)
        {
            return (byte) MathExtensions.MapAndClamp(speed, 0d, 1d, SpeedRange.Min, SpeedRange.Max);
        }
    }
}
