/*
 * Selects whether vacuum applies on the up stroke or on the down stroke.
 */
namespace GarreTra.Toys
{
    public enum VacuumMode
    {
        OnUpStroke,
        OnDownStroke
    }
}
