/*
 * Converts a measuring format to its unit text: millimeters give "mm", or "mm/s" when isSpeed is
 * set, percents give "%" either way, and any other value throws ArgumentOutOfRangeException.
 */
using System;

namespace GarreTra.Toys.Platforms.Handy
{
    public static class EnumExtensions
    {
        public static string ToQueryValue(this MeasuringFormat format, bool isSpeed = false)
        {
            switch (format)
            {
                case MeasuringFormat.Millimeters:
                    return isSpeed ? "mm/s" : "mm";
                case MeasuringFormat.Percents:
                    return "%";
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
        }
    }
}
