/*
 * Maps a move's time per unit of distance to a device speed, using (time, speed) pairs sorted by
 * time. Maximum holds the shortest-time pair and Minimum the longest. A duration beyond either end
 * returns that end's speed; one between two neighbours is passed with that pair to
 * MathExtensions.Map.
 */
using GarreTra.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreTra.Toys
{
    public sealed class SpeedLookupTable
    {
        public SpeedLookupTable(params (TimeSpan, double)[] values)
        {
            // Sorting lets the scan in LookupSpeed find the neighbouring pair; with no pairs,
            // First throws.
            Values = values.OrderBy(x => x.Item1).ToArray();
            Maximum = Values.First();
            Minimum = Values.Last();
        }

        public IReadOnlyList<(TimeSpan Time, double Speed)> Values { get; }
        public (TimeSpan Time, double Speed) Minimum { get; }
        public (TimeSpan Time, double Speed) Maximum { get; }

        public double LookupSpeed(TimeSpan duration)
        {
            if (duration >= Minimum.Time)
                return Minimum.Speed;
            if (duration <= Maximum.Time)
                return Maximum.Speed;

            for (int i = 0; i < Values.Count - 1; i++)
            {
                (TimeSpan leftTime, double leftSpeed) = Values[i];
                (TimeSpan rightTime, double rightSpeed) = Values[i + 1];

                if (duration >= leftTime && duration <= rightTime)
                {
                    return MathExtensions.Map(duration.TotalSeconds, rightTime.TotalSeconds, leftTime.TotalSeconds, rightSpeed, leftSpeed);
                }
            }

            return 1;
        }

        public double PredictSpeed(TimedPositionDelta move, double playbackSpeed)
        {
            var distance = move.AbsDistance;

            // Zero distance returns 0 before the division below can run.
            if (distance <= 0)
                return 0;

            // Time per unit of distance at the given playback speed: 500 ms over distance 0.5 at
            // speed 2 gives 500 ms.
            var duration = move.Duration / playbackSpeed / distance;

            return LookupSpeed(duration);
        }
    }
}
