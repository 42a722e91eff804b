using System;
using GarreTra.Tools;
using GarreTra.User;

namespace GarreTra.Toys
{
    /// <summary>
    /// A move from one timed position to another; equal when both ends are equal.
    /// </summary>
    public readonly struct TimedPositionDelta : IEquatable<TimedPositionDelta>
    {
        public TimedPositionDelta(TimedPosition from, TimedPosition to)
        {
            From = from;
            To = to;
        }

        public TimedPosition From { get; }

        public TimedPosition To { get; }

        public TimeSpan Duration => To.Time - From.Time;

        /// <summary>
        /// Positive when moving up, negative when moving down.
        /// </summary>
        public double Distance => To.Position - From.Position;

        public double AbsDistance => Math.Abs(Distance);

        /// <summary>
        /// True from the start of the move up to, but not including, its end.
        /// </summary>
        public bool IsTimeWithinBounds(TimeSpan time)
        {
            return time >= From.Time && time < To.Time;
        }

        /// <summary>
        /// Maps both positions from 0..1 into the setting's Lower..Upper values, keeping the times.
        /// </summary>
        public TimedPositionDelta MapRange(LowerUpperDoubleSetting range)
        {
            var lower = range.LowerValue;
            var upper = range.UpperValue;

            return new TimedPositionDelta(
                new TimedPosition(From.Time, MathExtensions.Map(From.Position, 0, 1, lower, upper)),
                new TimedPosition(To.Time, MathExtensions.Map(To.Position, 0, 1, lower, upper)));
        }

        /// <summary>
        /// Scales the distance, keeping the start and the times, e.g. 0.2 to 0.8 times 0.5 gives
        /// 0.2 to 0.5.
        /// </summary>
        public static TimedPositionDelta operator *(TimedPositionDelta delta, double factor)
        {
            var to = new TimedPosition(delta.To.Time, delta.From.Position + delta.Distance * factor);
            return new TimedPositionDelta(delta.From, to);
        }

        public bool Equals(TimedPositionDelta other)
        {
            return From.Time == other.From.Time && From.Position.Equals(other.From.Position)
                && To.Time == other.To.Time && To.Position.Equals(other.To.Position);
        }

        public override bool Equals(object obj) => obj is TimedPositionDelta other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(From.Time, From.Position, To.Time, To.Position);

        public static bool operator ==(TimedPositionDelta left, TimedPositionDelta right) => left.Equals(right);

        public static bool operator !=(TimedPositionDelta left, TimedPositionDelta right) => !left.Equals(right);
    }
}
