using System;
using GarreTra.User;

namespace GarreTra.Tools
{
    public static class MathExtensions
    {
        /// <summary>
        /// Maps a value linearly from one range to another, e.g. 0.25 from 0..1 to 0..100 gives 25.
        /// Either range may run backwards, and values outside the source range map past the
        /// target range.
        /// </summary>
        public static double Map(this double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }

        public static double Clamp(this double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }

        /// <summary>
        /// Maps as Map does, then keeps the result inside the target range, whichever way it runs.
        /// </summary>
        public static double MapAndClamp(this double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            return Clamp(Map(value, fromMin, fromMax, toMin, toMax), Math.Min(toMin, toMax), Math.Max(toMin, toMax));
        }

        /// <summary>
        /// Maps the setting's value from its Min..Max range to min..max.
        /// </summary>
        public static double MapAndClamp(this RangeDoubleSetting setting, double min, double max)
        {
            return MapAndClamp(setting.Value, setting.Min, setting.Max, min, max);
        }
    }
}
