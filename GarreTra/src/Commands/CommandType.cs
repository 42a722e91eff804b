/*
 * Names four command kinds: return to base, pause script, manual mode and edging mode.
 */
namespace GarreTra.Commands
{
    public enum CommandType
    {
        ReturnToBase,
        PauseScript,
        ManualMode,
        EdgingMode,
    }
}
