/*
 * Whether a length is given in millimeters or in percent.
 */
namespace GarreTra.Toys.Platforms.Handy
{
    public enum MeasuringFormat
    {
        Millimeters,
        Percents,
    }
}
