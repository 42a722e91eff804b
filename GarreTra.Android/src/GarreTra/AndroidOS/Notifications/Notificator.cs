using Android.App;
using Android.Content;
using AndroidX.Core.App;

namespace GarreTra.AndroidOS.Notifications
{
    /// <summary>
    /// Builds and posts the app's notifications. Each Channel is an Android notification channel of
    /// that name; the channels are made on the NotificationManager once, by the first Notificator.
    /// A notification is posted with its channel's name as tag, so ids only need to be unique
    /// within one channel.
    /// </summary>
    public sealed class Notificator
    {
        private static readonly object ChannelsLock = new object();
        private static bool channelsCreated;

        private readonly Context context;
        private readonly NotificationManager manager;

        public Notificator(Context context)
        {
            this.context = context;
            manager = (NotificationManager)context.GetSystemService(Context.NotificationService);

            lock (ChannelsLock)
            {
                if (channelsCreated)
                {
                    return;
                }

                // Playback updates are frequent and quiet; issues ask for the user's attention.
                manager.CreateNotificationChannel(new NotificationChannel(Channel.Playback.ToString(), "Playback", NotificationImportance.Low));
                manager.CreateNotificationChannel(new NotificationChannel(Channel.Issue.ToString(), "Issues", NotificationImportance.High));
                channelsCreated = true;
            }
        }

        public NotificationCompat.Builder Create(Channel channel, string title, string text)
        {
            return new NotificationCompat.Builder(context, channel.ToString())
                .SetContentTitle(title)
                .SetContentText(text);
        }

        public void Notify(Channel channel, int id, Notification notification)
        {
            manager.Notify(channel.ToString(), id, notification);
        }
    }
}
