/*
 * Listens to PropertyChanged on both sources and, on every change from either one, chooses the
 * active source again under a lock. It then raises its own events outside the lock. Every property
 * reads from whichever source is active at the moment it is read.
 */
using System;
using System.ComponentModel;
using GarreTra.Core;
using GarreTra.Player;

namespace GarreTra.Source
{
    /// <summary>
    /// Forwards the source that holds a script and played last: the web page once it played its
    /// script, or holds the only script; the VR player otherwise, also when both are idle.
    /// </summary>
    public sealed class ActivePlayerSource : BindingsNotifierObject, IPlayerSource
    {
        private readonly UnityPlayerSource unitySource;
        private readonly WebPlayerSource webSource;
        private readonly object selectionLock = new();

        private IPlayerSource active;
        private IPlayerSource lastPlayed;

        public ActivePlayerSource(UnityPlayerSource unitySource, WebPlayerSource webSource)
        {
            this.unitySource = unitySource ?? throw new ArgumentNullException(nameof(unitySource));
            this.webSource = webSource ?? throw new ArgumentNullException(nameof(webSource));

            // Starting on the VR player matches the rule that it is chosen while neither source
            // has played.
            active = lastPlayed = unitySource;

            unitySource.PropertyChanged += SourceOnPropertyChanged;
            webSource.PropertyChanged += SourceOnPropertyChanged;
        }

        public Funscript? Funscript => active.Funscript;
        public bool IsPlaying => active.IsPlaying;
        public bool IsInSync => active.IsInSync;
        public TimeSpan CurrentTime => active.CurrentTime;
        public TimeSpan CurrentTimeInterpolated => active.CurrentTimeInterpolated;
        public double PlaybackSpeed => active.PlaybackSpeed;

        private void SourceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            bool switched;
            lock (selectionLock)
            {
                // Only a change that turns IsPlaying true records the sender; a pause keeps the
                // earlier choice.
                if (e.PropertyName == nameof(IPlayerSource.IsPlaying) && ((IPlayerSource)sender).IsPlaying)
                {
                    lastPlayed = (IPlayerSource)sender;
                }

                // For example, with scripts on both sources and the page played last, the page is
                // chosen; once the VR player starts playing, it is chosen instead. A page that
                // holds the only script is chosen either way.
                IPlayerSource selected = webSource.Funscript != null && (unitySource.Funscript == null || lastPlayed == webSource)
                    ? webSource
                    : unitySource;
                switched = selected != active;
                active = selected;
            }

            // A switch can change every forwarded value at once, so all six are raised, including
            // the one that caused the switch.
            if (switched)
            {
                OnPropertyChanged(nameof(Funscript));
                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(IsInSync));
                OnPropertyChanged(nameof(CurrentTime));
                OnPropertyChanged(nameof(CurrentTimeInterpolated));
                OnPropertyChanged(nameof(PlaybackSpeed));
            }
            else if (sender == active)
            {
                // Changes from the source that is not active are not passed on.
                OnPropertyChanged(e.PropertyName);
            }
        }
    }
}
