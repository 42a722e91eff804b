namespace GarreTra.AndroidOS.Notifications
{
    /// <summary>The notification channels of the app.</summary>
    public enum Channel
    {
        Playback,
        Issue,
    }
}
