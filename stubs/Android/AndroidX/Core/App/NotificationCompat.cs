// Stand-in for AndroidX.Core.App.NotificationCompat.Builder: collects what the notification shows, on
// the channel given to it, and builds an Android.App.Notification of it.
using Android.App;
using Android.Content;
using AndroidX.Core.Graphics.Drawable;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public sealed class Builder
        {
            private readonly string channelId;
            private string title;
            private string text;
            private string subText;
            private int progressMax;
            private int progress;
            private bool progressIndeterminate;
            private bool ongoing;

            /// <summary>
            /// The context is ignored in this stub; only the channel id is kept for Build.
            /// </summary>
            public Builder(Context context, string channelId)
            {
                this.channelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                this.text = text;
                return this;
            }

            public Builder SetSubText(string text)
            {
                subText = text;
                return this;
            }

            /// <summary>
            /// The icon is ignored in this stub and never reaches the built notification, unlike
            /// AndroidX, where the builder keeps it as the notification's small icon.
            /// </summary>
            public Builder SetSmallIcon(IconCompat icon) => this;

            public Builder SetProgress(int max, int progress, bool indeterminate)
            {
                progressMax = max;
                this.progress = progress;
                progressIndeterminate = indeterminate;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                this.ongoing = ongoing;
                return this;
            }

            public Notification Build() =>
                new Notification(channelId, title, text, subText, progressMax, progress, progressIndeterminate, ongoing);
        }
    }
}
