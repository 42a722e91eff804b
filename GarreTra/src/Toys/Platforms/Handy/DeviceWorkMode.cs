/*
 * Five device work modes, from Off through Automatic, Position and Calibration to Sync.
 */
namespace GarreTra.Toys.Platforms.Handy
{
    public enum DeviceWorkMode
    {
        Off,
        Automatic,
        Position,
        Calibration,
        Sync,
    }
}
