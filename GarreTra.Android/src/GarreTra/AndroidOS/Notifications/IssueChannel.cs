namespace GarreTra.AndroidOS.Notifications
{
    /// <summary>Notification ids on the Issue channel.</summary>
    public enum IssueChannel
    {
        Connectivity,
        Playback,
    }
}
