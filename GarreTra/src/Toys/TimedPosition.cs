using System;

namespace GarreTra.Toys
{
    /// <summary>
    /// A position from 0 to 1 at a point in time.
    /// </summary>
    public readonly struct TimedPosition
    {
        public TimedPosition(TimeSpan time, double position)
        {
            Time = time;
            Position = position;
        }

        public TimeSpan Time { get; }

        public double Position { get; }

        /// <summary>
        /// The move from b to a, e.g. next - previous moves from previous to next.
        /// </summary>
        public static TimedPositionDelta operator -(TimedPosition a, TimedPosition b)
        {
            return new TimedPositionDelta(b, a);
        }
    }
}
