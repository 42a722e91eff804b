/*
 * Starts or stops ForegroundPlaybackService as the app moves between execution contexts, and is
 * registered with the Xamarin.Forms DependencyService. The current field remembers the last
 * context that was applied, so asking again for the same context does nothing.
 */
using Android.Content;
using Android.OS;
using GarreTra.Playback;
using GarreTra.User;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Forms;

[assembly: Dependency(typeof(GarreTra.AndroidOS.PlaybackService))]

namespace GarreTra.AndroidOS
{
    public sealed class PlaybackService : IPlaybackService
    {
        private ExecutionContext current;

        public void SetContext(ExecutionContext target)
        {
            if (current == target)
            {
                return;
            }

            switch (target)
            {
                // Both None and Main stop the foreground service.
                case ExecutionContext.None:
                case ExecutionContext.Main:
                    Android.App.Application.Context.StopService(new Intent(Android.App.Application.Context, typeof(ForegroundPlaybackService)));
                    break;

                case ExecutionContext.Background:
                    // Without a logged-in session it returns before recording the context, so a
                    // later Background request tries again.
                    if (!App.Current.Services.GetRequiredService<Session>().LoggedIn)
                    {
                        return;
                    }

                    // From Android O onward a background app must use StartForegroundService, and
                    // the service then calls StartForeground in its OnCreate.
                    if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    {
                        Android.App.Application.Context.StartForegroundService(new Intent(Android.App.Application.Context, typeof(ForegroundPlaybackService)));
                    }
                    else
                    {
                        Android.App.Application.Context.StartService(new Intent(Android.App.Application.Context, typeof(ForegroundPlaybackService)));
                    }

                    break;
            }

            current = target;
        }
    }
}
