using System;
using System.Diagnostics;
using GarreTra.Core;
using GarreTra.Player;

namespace GarreTra.Source
{
    /// <summary>
    /// The VR player as TimeSyncClient and FunscriptReceiver report it: progress, measured lag and
    /// the funscript it plays.
    /// </summary>
    public sealed class UnityPlayerSource : BindingsNotifierObject, IPlayerSource
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        private Funscript? funscript;
        private bool isPlaying;
        private bool isInSync;
        private TimeSpan currentTime;
        private double playbackSpeed;
        private TimeSpan lagOffset;
        private TimeSpan progressReceivedAt;

        public Funscript? Funscript
        {
            get => funscript;
            private set => SetProperty(ref funscript, value);
        }

        public bool IsPlaying
        {
            get => isPlaying;
            private set => SetProperty(ref isPlaying, value);
        }

        /// <summary>
        /// Set by each progress report and cleared by Reset, which TimeSyncClient calls once the
        /// reports stop arriving.
        /// </summary>
        public bool IsInSync
        {
            get => isInSync;
            private set => SetProperty(ref isInSync, value);
        }

        /// <summary>
        /// The position the player last reported.
        /// </summary>
        public TimeSpan CurrentTime
        {
            get => currentTime;
            private set => SetProperty(ref currentTime, value);
        }

        public double PlaybackSpeed
        {
            get => playbackSpeed;
            private set => SetProperty(ref playbackSpeed, value);
        }

        /// <summary>
        /// The reported position moved on at the playback speed by the time since it arrived plus
        /// the lag it took to arrive; at speed 0 this is CurrentTime.
        /// </summary>
        public TimeSpan CurrentTimeInterpolated =>
            currentTime + TimeSpan.FromTicks((long)((stopwatch.Elapsed - progressReceivedAt + lagOffset).Ticks * playbackSpeed));

        /// <param name="position">Player position in seconds.</param>
        public void SetProgress(float position, float playbackSpeed)
        {
            progressReceivedAt = stopwatch.Elapsed;
            CurrentTime = TimeSpan.FromSeconds(position);
            PlaybackSpeed = playbackSpeed;
            IsPlaying = playbackSpeed > 0;
            IsInSync = true;
            OnPropertyChanged(nameof(CurrentTimeInterpolated));
        }

        public void SetLagOffset(TimeSpan delay)
        {
            lagOffset = delay;
        }

        public void SetFunscript(Funscript? script)
        {
            Funscript = script;
        }

        /// <summary>
        /// Clearing the script makes TimeSyncClient ask the player for it again.
        /// </summary>
        public void Reset()
        {
            Funscript = null;
            IsPlaying = false;
            IsInSync = false;
            PlaybackSpeed = 0;
            lagOffset = TimeSpan.Zero;
            CurrentTime = TimeSpan.Zero;
            OnPropertyChanged(nameof(CurrentTimeInterpolated));
        }
    }
}
