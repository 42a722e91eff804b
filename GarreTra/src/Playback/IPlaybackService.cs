/*
 * Playback service whose only operation selects one of three execution contexts.
 */
namespace GarreTra.Playback
{
    public enum ExecutionContext
    {
        None,
        Main,
        Background,
    }
    
    public interface IPlaybackService
    {
        void SetContext(ExecutionContext target);
    }
}
