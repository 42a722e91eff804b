namespace GarreTra.AndroidOS.Notifications
{
    /// <summary>The notification channels of the app.</summary>
    public enum Channel
    {
        Playback,
        Issue,
    }

    /// <summary>Notification ids on the Issue channel.</summary>
    public enum IssueChannel
    {
        Connectivity,
        Playback,
    }

    /// <summary>Notification ids on the Playback channel.</summary>
    public enum PlaybackChannel
    {
        Funscript,
    }
}
