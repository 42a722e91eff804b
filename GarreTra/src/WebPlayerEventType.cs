namespace GarreTra
{
    /// <summary>
    /// Defines types of event used with Haptics Web Player.
    /// </summary>
    public class WebPlayerEventType
    {
        /// <summary>
        /// A project identifier.
        /// </summary>
        public const string VideoProjectId = "VideoId";
        /// <summary>
        /// Current playback time is seconds.
        /// </summary>
        public const string Time = "Time";
        /// <summary>
        /// A message when a video was played.
        /// </summary>
        public const string Play = "Play";
        /// <summary>
        /// A message when a video was paused.
        /// </summary>
        public const string Pause = "Pause";
    }
}
