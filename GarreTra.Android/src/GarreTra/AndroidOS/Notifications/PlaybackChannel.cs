namespace GarreTra.AndroidOS.Notifications
{
    /// <summary>Notification ids on the Playback channel.</summary>
    public enum PlaybackChannel
    {
        Funscript,
    }
}
