/*
 * Change-notifying, read-only view of a player: playing and sync flags, optional Funscript,
 * current and interpolated time, and playback speed.
 */
using System;
using System.ComponentModel;
using GarreTra.Player;

namespace GarreTra.Source
{
    public interface IPlayerSource : INotifyPropertyChanged
    {
        bool IsPlaying { get; }
        bool IsInSync { get; }
        Funscript? Funscript { get; }

        TimeSpan CurrentTime { get; }
        TimeSpan CurrentTimeInterpolated { get; }
        double PlaybackSpeed { get; }
    }
}
