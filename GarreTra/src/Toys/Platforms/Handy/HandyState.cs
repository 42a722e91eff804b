/*
 * Connection progress of a device: disconnected, connecting or connected.
 */
namespace GarreTra.Toys.Platforms.Handy
{
    public enum HandyState
    {
        Disconnected,
        Connecting,
        Connected,
    }
}
