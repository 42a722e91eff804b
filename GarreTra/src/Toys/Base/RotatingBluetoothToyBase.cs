/*
 * Drives a rotating toy with a signed velocity: the sign picks a direction byte, the magnitude is
 * mapped into SpeedRange, and the buffer the subclass builds goes to WriteBufferAsync.
 */
using System;
using System.Threading.Tasks;
using GarreTra.Tools;
using GarreTra.Toys.Contracts;
using Plugin.BLE;

namespace GarreTra.Toys.Base
{
    public abstract class RotatingBluetoothToyBase : BluetoothToyBase, IRotatingToy
    {
        public abstract double PredictVelocity(TimedPositionDelta move, double playbackSpeed);

        protected abstract byte[] CommandToBuffer(byte direction, byte speed);

        protected RotatingBluetoothToyBase(
            string name,
            string displayName,
            Guid serviceGuid,
            Guid writeGuid,
            (int Min, int Max) speedRange) :
            base(name, displayName, serviceGuid, writeGuid)
        {
            SpeedRange = speedRange;
        }

        public (int Min, int Max) SpeedRange { get; }

        public override async Task SayHelloAsync()
        {
            var duration = TimeSpan.FromMilliseconds(500);
            await RotateAsync(0.5);
            await Task.Delay(duration);
            await RotateAsync(-0.5);
            await Task.Delay(duration);
            await RotateAsync(0);
        }

        public override Task StopAsync()
        {
            // Stopping is a rotation at velocity 0; repeated stops write only once, because
            // WriteBufferAsync skips an identical buffer.
            return RotateAsync(0d);
        }

        public virtual async Task RotateAsync(double velocity)
        {
            if (isDisposed)
            {
                return;
            }

            // Direction is 1 only for a positive velocity; zero and negative values give 0. For
            // -0.5 the toy gets direction 0 and a magnitude of 0.5 mapped into SpeedRange.
            var direction = Convert.ToByte(velocity > 0);
            var speed = (byte) MathExtensions.MapAndClamp(Math.Abs(velocity), 0d, 1d, SpeedRange.Min, SpeedRange.Max);

            var buffer = CommandToBuffer(direction, speed);

            await WriteBufferAsync(buffer);
        }
    }
}
