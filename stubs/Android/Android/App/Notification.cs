// Stand-in for Android.App.Notification: what a built notification shows (channel, title, text, sub
// text, progress, ongoing), readable by tests; NotificationCompat.Builder builds it.
namespace Android.App
{
    /// <summary>
    /// Unlike Android's Notification, which keeps title and text in its Extras, this stub holds
    /// them as read-only properties that ToString joins into one line.
    /// </summary>
    public sealed class Notification
    {
        internal Notification(string channelId, string title, string text, string subText, int progressMax, int progress, bool progressIndeterminate, bool ongoing)
        {
            ChannelId = channelId;
            Title = title;
            Text = text;
            SubText = subText;
            ProgressMax = progressMax;
            Progress = progress;
            ProgressIndeterminate = progressIndeterminate;
            Ongoing = ongoing;
        }

        public string ChannelId { get; }
        public string Title { get; }
        public string Text { get; }
        public string SubText { get; }
        public int ProgressMax { get; }
        public int Progress { get; }
        public bool ProgressIndeterminate { get; }
        public bool Ongoing { get; }

        public override string ToString() =>
            $"[{ChannelId}] {Title} | {Text}"
            + (SubText != null ? $" | {SubText}" : string.Empty)
            + (ProgressMax > 0 || ProgressIndeterminate ? $" | {Progress}/{ProgressMax}{(ProgressIndeterminate ? " (indeterminate)" : string.Empty)}" : string.Empty)
            + (Ongoing ? " | ongoing" : string.Empty);
    }
}
