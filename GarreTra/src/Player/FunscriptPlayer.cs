/*
 * Drives connected toys from the active player's script, and re-raises the player's state as this
 * object's own properties and events. Two loops share one field, the last move segment, guarded by
 * a lock. The stroker loop finds the script segment around the current time and sends it to
 * stroking and rotating toys when it changes. The vibrator loop reads that segment to decide
 * whether the script is moving, then sets each vibrator's strength from the script's position or
 * speed. The loops start and stop together, and toys are stopped when the loops stop, playback
 * ends or the script is unset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Source;
using GarreTra.Toys;
using GarreTra.Toys.Contracts;
using GarreTra.User;
using IToy = GarreTra.Toys.Contracts.IToy;

namespace GarreTra.Player
{
    public sealed class FunscriptPlayer : BindingsNotifierObject, IStartStopTask
    {
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler<Funscript> ScriptChanged = delegate { };

        public event EventHandler PlayerUpdate = delegate { };

        private readonly ActivePlayerSource activePlayer;
        private readonly ToysContainer toysContainer;
        private readonly Settings settings;

        private readonly ContinuousTask strokerLoop;
        private readonly ContinuousTask vibratorLoop;
        private readonly IEnumerable<IVibratingToy> vibrators;
        private readonly IEnumerable<IStrokingToy> strokers;
        private readonly IEnumerable<IRotatingToy> rotators;

        private bool isEdgingEnabled;
        /// <summary>
        /// The segment from the stroker loop's latest pass, null when there was none; the vibrator
        /// loop reads it under timeLock.
        /// </summary>
        private TimedPositionDelta? lastMove;
        private readonly object timeLock = new();

        /// <summary>
        /// Pause at the start of each stroker pass; the vibrator loop waits ten times as long per
        /// pass.
        /// </summary>
        private readonly TimeSpan strokersUpdateInterval = TimeSpan.FromMilliseconds(1);
        private readonly TimeSpan vibratorsUpdateInterval = TimeSpan.FromMilliseconds(10);
        /// <summary>
        /// If the interpolated time runs further than this ahead of the last reported time, a pass
        /// sends nothing.
        /// </summary>
        private readonly TimeSpan timeoutInterval = TimeSpan.FromSeconds(1);

        public FunscriptPlayer(ActivePlayerSource activePlayer, ToysContainer toysContainer, Settings settings)
        {
            this.activePlayer = activePlayer ?? throw new ArgumentNullException(nameof(activePlayer));
            this.toysContainer = toysContainer ?? throw new ArgumentNullException(nameof(toysContainer));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));

            strokerLoop = new ContinuousTask(StrokerLoopAsync, nameof(FunscriptPlayer) + "." + nameof(StrokerLoopAsync));
            vibratorLoop = new ContinuousTask(VibratorLoopAsync, nameof(FunscriptPlayer) + "." + nameof(VibratorLoopAsync));

            // Taken once: the container only reorders its toys, and a reorder while a loop awaits a
            // toy would break the loop's enumeration.
            vibrators = this.toysContainer.Toys.OfType<IVibratingToy>().ToList();
            rotators = this.toysContainer.Toys.OfType<IRotatingToy>().ToList();
            strokers = this.toysContainer.Toys.OfType<IStrokingToy>().ToList();

            // Removed again in Dispose.
            this.activePlayer.PropertyChanged += ActivePlayerOnPropertyChanged;
        }

        /// <summary>
        /// Only these player properties are handled; time and speed changes are re-raised under the
        /// same names because this class exposes same-named pass-through properties.
        /// </summary>
        private void ActivePlayerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ActivePlayerSource.Funscript):
                    OnFunscriptChanged();
                    break;
                case nameof(ActivePlayerSource.IsPlaying):
                    OnIsPlayingChanged();
                    break;
                case nameof(ActivePlayerSource.CurrentTime):
                case nameof(ActivePlayerSource.CurrentTimeInterpolated):
                case nameof(ActivePlayerSource.PlaybackSpeed):
                    OnPropertyChanged(e.PropertyName);
                    break;
            }
        }

        #region Public Properties
        public string Name => nameof(FunscriptPlayer);

        public bool IsRunning => strokerLoop.IsRunning || vibratorLoop.IsRunning;
        public bool IsPlaying => activePlayer.IsPlaying;
        public Funscript? Funscript => activePlayer.Funscript;
        public TimeSpan CurrentTime => activePlayer.CurrentTime;
        public TimeSpan CurrentTimeInterpolated => activePlayer.CurrentTimeInterpolated;
        public double PlaybackSpeed => activePlayer.PlaybackSpeed;
        public TimeSpan Duration => Funscript?.Duration ?? TimeSpan.Zero;


        public bool IsEdgingEnabled
        {
            get => isEdgingEnabled;
            set => SetProperty(ref isEdgingEnabled, value);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// IsRunning is announced once, after both loops have started.
        /// </summary>
        public async Task StartAsync()
        {
            await strokerLoop.StartAsync();
            await vibratorLoop.StartAsync();

            OnPropertyChanged(nameof(IsRunning));
        }

        /// <summary>
        /// The loops are stopped before the toys, so no pass can send a new command after the
        /// stops.
        /// </summary>
        public async Task StopAsync()
        {
            await strokerLoop.StopAsync();
            await vibratorLoop.StopAsync();

            await StopAllToys();
            OnPropertyChanged(nameof(IsRunning));
        }

        private async Task StopAllToys()
        {
            await Task.Delay(200);
            // A copy of the toy list is walked, so a reorder during the awaits below cannot break
            // the enumeration; only connected toys are sent a stop.
            foreach (IToy toy in toysContainer.Toys.ToList())
            {
                if (toy.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                {
                    try
                    {
                        await toy.StopAsync();
                    }
                    catch (Exception)
                    {
                        // A toy whose link dropped fails its stop; the others are still stopped.
                    }
                }
            }
        }

        /// <summary>
        /// Announces every change of IsPlaying, but stops toys only when playback has ended, not
        /// when it starts.
        /// </summary>
        private async void OnIsPlayingChanged()
        {
            OnPropertyChanged(nameof(IsPlaying));
            PlayerUpdate(this, EventArgs.Empty);
            // stop toys once player stops playing
            if (!IsPlaying)
            {
                await StopAllToys();
            }
        }

        private async void OnFunscriptChanged()
        {
            OnPropertyChanged(nameof(Funscript));
            OnPropertyChanged(nameof(Duration));
            
            // Subscribers receive the new script, which is null when it has been unset.
            ScriptChanged(this, activePlayer.Funscript);
            PlayerUpdate(this, EventArgs.Empty);
            
            // stop toys funscript is unset
            if (Funscript == null)
            {
                await StopAllToys();
            }
        }

        /// <summary>
        /// Unsubscribes first, so no later player change reaches this object while the loops are
        /// torn down.
        /// </summary>
        public void Dispose()
        {
            activePlayer.PropertyChanged -= ActivePlayerOnPropertyChanged;
            strokerLoop.Dispose();
            vibratorLoop.Dispose();
            OnPropertyChanged(nameof(IsRunning));
        }
        #endregion

        #region Loops

        /// <summary>
        /// Returns the script segment that covers the current script time, or null when there is
        /// none or any step throws. While the time stays inside the last segment, that same value
        /// is returned without searching, so the stroker loop sees no change and resends nothing.
        /// </summary>
        private TimedPositionDelta? GetNextMove()
        {
            try
            {
                if (!IsPlaying || Funscript == null)
                    return null;
                TimeSpan time = GetCurrentTime();

                // The time is negative when the script delay is larger than the play time, for
                // example -300 ms at 200 ms of play with a 500 ms delay.
                if (time < TimeSpan.Zero)
                    return null;

                if (lastMove is { } last && last.IsTimeWithinBounds(time))
                    return lastMove.Value;

                (TimedPosition? previous, TimedPosition? target, TimedPosition? next, int? _, int? _, int? _) =
                    Funscript.FindClosestPoints(time);

                // With no earlier point, the target point stands in as the segment's start.
                if (previous is null)
                {
                    previous = target;
                }

                if (previous is null || next is null)
                {
                    return null;
                }

                return next - previous;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// One pass of the stroker loop; when nothing is playing it only waits 100 ms, so an idle
        /// pass does not spin.
        /// </summary>
        private async Task StrokerLoopAsync(CancellationToken token)
        {
            if (IsPlaying && Funscript != null)
            {
                await Task.Delay(strokersUpdateInterval, token);

                if (activePlayer.CurrentTimeInterpolated - activePlayer.CurrentTime > timeoutInterval)
                    return;

                TimedPositionDelta? move = GetNextMove();

                if (move != null)
                {
                    // Commands go out only when the segment differs from the last one, so each toy
                    // gets one command per segment rather than one per millisecond.
                    if (move != lastMove)
                    {

                        foreach (IStrokingToy toy in strokers)
                        {
                            if (toy.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                            {
                                try
                                {
                                    // With edging on, the segment is multiplied by the toy's own
                                    // edging intensity before it is sent.
                                    TimedPositionDelta distance = isEdgingEnabled
                                        ? move.Value * toy.EdgingIntensity.Value
                                        : move.Value;

                                    await toy.BeginMoveAsync(distance, PlaybackSpeed);
                                }
                                catch (Exception)
                                {
                                    //ignored
                                }
                            }
                        }

                        foreach (IRotatingToy toy in rotators)
                        {
                            if (toy.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                            {
                                try
                                {
                                    TimedPositionDelta distance = isEdgingEnabled
                                        ? move.Value * toy.EdgingIntensity.Value
                                        : move.Value;
                                    // A rotator receives a velocity that the toy itself predicts
                                    // from the segment and the playback speed.
                                    double velocity = toy.PredictVelocity(distance, PlaybackSpeed);

                                    await toy.RotateAsync(velocity);
                                }
                                catch (Exception)
                                {
                                    //ignored
                                }
                            }
                        }
                    }
                }

                // Null is stored too, so after a gap the next segment found counts as changed and
                // is sent.
                lock (timeLock)
                {
                    lastMove = move;
                }
            }
            else
                await Task.Delay(100, token);
        }

        /// <summary>
        /// One pass of the vibrator loop; it computes nothing itself about segments and relies on
        /// the one stored by the stroker loop.
        /// </summary>
        private async Task VibratorLoopAsync(CancellationToken token)
        {
            if (IsPlaying && Funscript != null)
            {
                await Task.Delay(vibratorsUpdateInterval, token);

                if (activePlayer.CurrentTimeInterpolated - activePlayer.CurrentTime > timeoutInterval)
                    return;

                TimeSpan scriptTime = GetCurrentTime();

                if (scriptTime < TimeSpan.Zero)
                    return;

                bool isMoving = true;
                TimedPositionDelta move;
                lock (timeLock)
                {
                    move = lastMove ?? default;
                }

                // Treated as still: no segment, a segment over 5 s, one over 1 s that moves less
                // than 0.1, or one over 0.3 s that moves less than 0.1 near the top position. For
                // example, a 2 s segment moving 0.05 sets every vibrator to 0.
                if (move == default || move.Duration > TimeSpan.FromSeconds(5)
                                    || (move.Duration > TimeSpan.FromSeconds(1) && move.AbsDistance < 0.1)
                                    || (move.Duration > TimeSpan.FromSeconds(0.3) && move.AbsDistance < 0.1 && move.To.Position > 0.99))
                {
                    isMoving = false;
                }

                foreach (IVibratingToy toy in vibrators)
                {
                    if (toy.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                    {
                        double pct = 0;
                        if (isMoving)
                        {
                            // Position mode vibrates harder as the position falls (1 - position),
                            // PositionInverse follows the position, and Speed mode divides the
                            // interpolated speed by 3.
                            pct = toy.VibrationMode.Value switch
                            {
                                VibrationMode.Position => 1 - Funscript.CosineInterpolatePosition(scriptTime),
                                VibrationMode.PositionInverse => Funscript.CosineInterpolatePosition(scriptTime),
                                VibrationMode.Speed => Funscript.InterpolateSpeed(scriptTime) / 3.0/* available speed boost */,
                                _ => throw new ArgumentOutOfRangeException("VibrationMode")
                            };
                            // For example, Position mode at position 0.25 gives 0.75; at speed 1.0
                            // and intensity 0.8 the toy gets 0.6.
                            pct *= PlaybackSpeed * (IsEdgingEnabled ? toy.EdgingIntensity.Value : toy.VibrationIntensity.Value);
                        }

                        try
                        {
                            // Playback may have stopped during earlier awaits of this pass; the
                            // check keeps a late command from restarting a toy that StopAllToys
                            // has just stopped.
                            if (IsPlaying)
                            {
                                await toy.VibrateAsync(pct);
                            }
                        }
                        catch (Exception)
                        {
                            //ignored
                        }
                    }
                }
            }
            else
                await Task.Delay(100, token);
        }

        #endregion

        /// <summary>
        /// Script time is the interpolated player time shifted back by the ScriptDelay setting in
        /// milliseconds: at 10 s with a delay of 150 the script is read at 9.85 s, so a positive
        /// delay makes the toys act later.
        /// </summary>
        private TimeSpan GetCurrentTime()
        {
            lock (timeLock)
            {
                var scriptDelay = TimeSpan.FromMilliseconds(settings.ScriptDelay);
                return CurrentTimeInterpolated - scriptDelay;
            }
        }
    }
}
