/*
 * OnStart, OnStop and UpdateTime carry the page's state in. Between time reports, a stopwatch
 * moves the time on at speed 1 while the video plays. CurrentTimeInterpolated is computed rather
 * than stored, so every method that changes its inputs raises its change itself.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using GarreTra.Core;
using GarreTra.Player;

namespace GarreTra.Source
{
    /// <summary>
    /// The video of the web page as WebPage reports it: play, pause and the time in seconds.
    /// </summary>
    public sealed class WebPlayerSource : BindingsNotifierObject, IPlayerSource
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        private Funscript? funscript;
        private bool isPlaying;
        private TimeSpan currentTime;
        private TimeSpan timeReceivedAt;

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
        /// The page runs inside the app, so there is no connection to lose.
        /// </summary>
        public bool IsInSync => true;

        public TimeSpan CurrentTime
        {
            get => currentTime;
            private set => SetProperty(ref currentTime, value);
        }

        public double PlaybackSpeed => 1;

        /// <summary>
        /// For example, after UpdateTime("12.5") and 300 ms of playing this gives 12.8 s; while
        /// paused it stays at 12.5 s.
        /// </summary>
        public TimeSpan CurrentTimeInterpolated =>
            IsPlaying ? currentTime + (stopwatch.Elapsed - timeReceivedAt) : currentTime;

        public void OnStart()
        {
            // Resetting the reference point makes the time count from the resume, not from the
            // last report before the pause.
            timeReceivedAt = stopwatch.Elapsed;
            IsPlaying = true;
            OnPropertyChanged(nameof(CurrentTimeInterpolated));
        }

        public void OnStop()
        {
            // Once stopped, the value falls back to the last reported time and drops the time
            // added since that report.
            IsPlaying = false;
            OnPropertyChanged(nameof(CurrentTimeInterpolated));
        }

        /// <param name="time">The page's time in seconds, e.g. "12.5".</param>
        public void UpdateTime(string time)
        {
            // The timestamp is taken before CurrentTime is set, so a listener that reads the
            // interpolated time during that change already gets a matching pair.
            timeReceivedAt = stopwatch.Elapsed;
            // The invariant culture reads "12.5" the same way on any device locale; text that is
            // not a number makes double.Parse throw.
            CurrentTime = TimeSpan.FromSeconds(double.Parse(time, NumberStyles.Float, CultureInfo.InvariantCulture));
            OnPropertyChanged(nameof(CurrentTimeInterpolated));
        }

        public void SetFunscript(Funscript? script)
        {
            Funscript = script;
        }

        public void Reset()
        {
            Funscript = null;
            IsPlaying = false;
            CurrentTime = TimeSpan.Zero;
            OnPropertyChanged(nameof(CurrentTimeInterpolated));
        }
    }
}
