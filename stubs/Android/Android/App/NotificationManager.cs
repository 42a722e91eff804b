// Stand-in for Android.App.NotificationManager, NotificationChannel and NotificationImportance: the one
// manager of the app (Context.GetSystemService(Context.NotificationService)) keeps the channels made
// on it; a notification posted on a channel that was made is kept by the host and printed, and one on
// a channel that was not made is dropped with a printed error, as Android 8 and later do.
using System.Collections.Generic;

namespace Android.App
{
    public sealed class NotificationManager
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        private readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        private NotificationManager()
        {
        }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
                channels[channel.Id] = channel;
            AndroidHost.Print($"notification channel {channel.Id} \"{channel.Name}\" ({channel.Importance})");
        }

        public void Notify(string tag, int id, Notification notification)
        {
            bool known;
            lock (channels)
                known = notification.ChannelId != null && channels.ContainsKey(notification.ChannelId);
            if (!known)
            {
                AndroidHost.Print($"notification {tag ?? "-"}/{id} dropped: no channel \"{notification.ChannelId}\"");
                return;
            }
            AndroidHost.AddNotification(new PostedNotification(tag, id, notification));
        }
    }

    public sealed class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
    }

    public enum NotificationImportance
    {
        Low = 2,
        High = 4,
    }
}
