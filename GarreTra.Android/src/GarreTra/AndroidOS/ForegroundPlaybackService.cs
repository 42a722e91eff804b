/*
 * Runs as an Android foreground service that keeps the app alive during background playback and
 * reflects the player and hardware state in notifications. OnCreate resolves the shared
 * FunscriptPlayer and Hardware from App.Current.Services, subscribes to their events, and enters
 * the foreground at once. OnDestroy removes the same handlers. Every playback notification uses
 * the same channel and id, so each update replaces the previous one. Losing Bluetooth or Wi-Fi
 * posts issue notifications and stops the service, and removing the app's task disposes the app's
 * service container.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using GarreTra.AndroidOS.Notifications;
using GarreTra.Player;
using GarreTra.System;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Essentials;

namespace GarreTra.AndroidOS
{
    [Service]
    public sealed class ForegroundPlaybackService : Service
    {
        Notificator notificator;
        Context context;
        Hardware hardware;
        FunscriptPlayer player;

        public override IBinder OnBind(Intent intent)
        {
            return new Binder();
        }

        public override void OnCreate()
        {
            context = Application.Context;

            notificator = new Notificator(context);
            player = App.Current.Services.GetRequiredService<FunscriptPlayer>();
            hardware = App.Current.Services.GetRequiredService<Hardware>();

            player.ScriptChanged += ScriptChanged;
            player.PlayerUpdate += PlayerUpdated;
            hardware.StateChanged += HardwareStateChanged;

            // The system expects StartForeground soon after StartForegroundService, which
            // PlaybackService uses on Android O and later. SetOngoing keeps the notification from
            // being swiped away.
            StartForeground(1000, CreateServiceNotification("Waiting for player to connect...").SetOngoing(true).Build());
        }

        public override void OnDestroy()
        {
            player.ScriptChanged -= ScriptChanged;
            player.PlayerUpdate -= PlayerUpdated;
            hardware.StateChanged -= HardwareStateChanged;
        }

        // Handle start command
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Sticky asks the system to recreate the service after killing it.
            return StartCommandResult.Sticky;
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            // Disposes the app-wide service provider before stopping, so the resolved services end
            // together with the task.
            App.Current.Services.Dispose();
            StopForeground(true);
            StopSelf();
        }

        private void HardwareStateChanged(object sender, Hardware.HardwareInfo arg)
        {
            // HardwareInfo is used as a bool here; when it is true nothing happens, otherwise each
            // flag that is false is reported and the service stops.
            if (arg)
            {
                return;
            }

            if (!arg.bluetooth)
            {
                // Bluetooth and Wi-Fi failures use different notification ids (Connectivity and
                // Playback), so both can be shown at once.
                notificator.Notify(
                    Channel.Issue,
                    (int)IssueChannel.Connectivity,
                    notificator
                        .Create(Channel.Issue, "Connectivity failed", "Bluetooth shut down")
                        .Build());
            }

            if (!arg.wifi)
            {
                notificator.Notify(
                    Channel.Issue,
                    (int)IssueChannel.Playback,
                    notificator
                        .Create(Channel.Issue, "Connectivity failed", "Wi-Fi shut down")
                        .Build());
            }

            // Any failed hardware state ends the foreground service and removes its notification.
            StopForeground(true);
            StopSelf();
        }

        private void ScriptChanged(object sender, Funscript script)
        {
            // A null script means a connection is in progress, an invalid script shows its name
            // with an error title, and any other script is shown as playing.
            var builder =
                script is null ? CreateServiceNotification("Connecting...") :
                script.IsInvalid ? CreateServiceNotification("Invalid file received", script.Name) :
                CreateServiceNotification("Playing", script.Name);

            notificator.Notify(
                Channel.Playback,
                (int)PlaybackChannel.Funscript,
                builder.Build());
        }

        private void PlayerUpdated(object sender, EventArgs args)
        {
            // Until a script arrives, every player update shows the awaiting-script text instead
            // of progress.
            if (player.Funscript is null)
            {
                notificator.Notify(
                    Channel.Playback,
                    (int)PlaybackChannel.Funscript,
                    CreateServiceNotification("Connection established. Awaiting script...")
                        .Build());
                return;
            }

            var builder =
                CreateServiceNotification(player.Funscript.Name)
                 .SetContentText(string.Format("{0:hh\\:mm\\:ss} / {1:hh\\:mm\\:ss}", player.CurrentTime, player.Duration))
                 .SetSubText(player.IsPlaying ? "Playing" : "Paused")
                 .SetSmallIcon(AndroidX.Core.Graphics.Drawable.IconCompat.CreateWithResource(context, player.IsPlaying ? global::Android.Resource.Drawable.IcMediaPlay : global::Android.Resource.Drawable.IcMediaPause))
                 .SetProgress((int)player.Duration.TotalSeconds, (int)player.CurrentTime.TotalSeconds, !player.IsPlaying);

            notificator.Notify(
                Channel.Playback,
                (int)PlaybackChannel.Funscript,
                builder.Build());
        }

        /// <summary>
        /// Every notification built here goes to the playback channel.
        /// </summary>
        private AndroidX.Core.App.NotificationCompat.Builder CreateServiceNotification(string title = null, string text = null)
        {
            return notificator.Create(Channel.Playback, title, text);
        }
    }
}
