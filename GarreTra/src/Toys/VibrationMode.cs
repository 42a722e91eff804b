/*
 * Vibration follows position, inverted position, or speed.
 */
namespace GarreTra.Toys
{
    public enum VibrationMode
    {
        Position,
        PositionInverse,
        Speed
    }
}
