/*
 * Drives connected toys without a script, from one position that sweeps back and forth. Three loop
 * bodies share state through ContinuousTask: DoGraph moves rawPosition between 0 and 1 at
 * settings.Speed per second and maps it into ManualModeRange as position. MoveVibrators reads
 * position to set each vibrator's intensity. MoveStrokers ignores position: it alternates full
 * strokes between the range ends, one every 1/Speed seconds, and also turns the rotators.
 * StartAsync and StopAsync run the loops together, and StopAsync then sends a stop to every toy.
 */
using GarreTra.Core;
using GarreTra.Tools;
using GarreTra.Toys.Contracts;
using GarreTra.User;
using Plugin.BLE.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarreTra.Toys
{
    public sealed class ManualPlayer : BindingsNotifierObject, IStartStopTask, IDisposable
    {
        readonly Settings settings;
        readonly IEnumerable<IVibratingToy> vibrators;
        readonly IEnumerable<IStrokingToy> strokers;
        readonly IEnumerable<IRotatingToy> rotators;
        readonly ContinuousTask graphLoop;
        readonly ContinuousTask strokerLoop;
        readonly ContinuousTask vibratorLoop;
        readonly Stopwatch stopwatch;

        /// <summary>
        /// Elapsed time at the previous DoGraph step; the next step moves by the time since then
        /// multiplied by Speed.
        /// </summary>
        TimeSpan lastCommandTime;
        /// <summary>
        /// position is written by DoGraph and read by MoveVibrators and TimedPosition. lastPosition
        /// is the previous stroke target, which MoveStrokers uses as the start of the next move.
        /// </summary>
        TimedPosition position, lastPosition;
        double rawPosition;   // 0 - 1
        /// <summary>
        /// Direction in which rawPosition travels; DoGraph flips it when a step would leave 0 to 1.
        /// </summary>
        bool positive;
        bool isEdgingEnabled;
        /// <summary>
        /// Which end the next stroke targets: false picks LowerValue and true picks UpperValue. It
        /// is toggled after each stroke.
        /// </summary>
        bool lastStrokeDirection = false;

        public ManualPlayer(ToysContainer devices, Settings settings)
        {
            this.settings = settings;
            graphLoop = new ContinuousTask(DoGraph, "ManualPlayer.DoGraph");
            strokerLoop = new ContinuousTask(MoveStrokers, "ManualPlayer.MoveStrokers");
            vibratorLoop = new ContinuousTask(MoveVibrators, "ManualPlayer.MoveVibrators");
            stopwatch = Stopwatch.StartNew();
            // Taken once: the container only reorders its toys, and a reorder while a loop awaits a
            // toy would break the loop's enumeration.
            this.vibrators = devices.Toys.OfType<IVibratingToy>().ToList();
            this.strokers = devices.Toys.OfType<IStrokingToy>().ToList();
            this.rotators = devices.Toys.OfType<IRotatingToy>().ToList();
        }

        public string Name => nameof(ManualPlayer);
        /// <summary>
        /// True while any of the three loops runs, so a player that has only partly started or
        /// stopped still counts as running.
        /// </summary>
        public bool IsRunning => graphLoop.IsRunning || strokerLoop.IsRunning || vibratorLoop.IsRunning;

        public bool IsEdgingEnabled
        {
            get => isEdgingEnabled;
            set => SetProperty(ref isEdgingEnabled, value);
        }

        public TimedPosition TimedPosition => position;

        public double Position => TimedPosition.Position;

        public async Task StartAsync()
        {
            await graphLoop.StartAsync();
            await strokerLoop.StartAsync();
            await vibratorLoop.StartAsync();

            OnPropertyChanged(nameof(IsRunning));
        }

        public async Task StopAsync()
        {
            await graphLoop.StopAsync();
            await strokerLoop.StopAsync();
            await vibratorLoop.StopAsync();

            // The loops are stopped before the toys so that the stop commands come after the
            // loops' own commands rather than being followed by another move.
            await StopAllToys();

            OnPropertyChanged(nameof(IsRunning));
        }

        async Task StopAllToys()
        {
            // A toy that implements more than one of the three interfaces sits in more than one
            // list, so it gets StopAsync once per list.
            foreach (var toy in vibrators.Concat<IToy>(strokers).Concat(rotators))
            {
                try
                {
                    // Failures are swallowed per toy so that one failing device does not keep the
                    // rest from stopping.
                    await toy.StopAsync();
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            // Unlike StopAsync, this sends no stop command to the toys.
            graphLoop.Dispose();
            strokerLoop.Dispose();
            vibratorLoop.Dispose();

            OnPropertyChanged(nameof(IsRunning));
        }

        async Task DoGraph(CancellationToken token)
        {
            try
            {
                // If cancellation throws during this delay, the outer catch ends the step without
                // moving the position.
                await Task.Delay(50, token);

                var lower = settings.ManualModeRange.LowerValue;
                var upper = settings.ManualModeRange.UpperValue;

                var currentTime = stopwatch.Elapsed;
                // lastCommandTime starts at zero, so the first step covers all the time since
                // construction; the clamps below keep the result in range.
                var duration = currentTime - lastCommandTime;

                var speed = duration.TotalSeconds * settings.Speed;

                // Example: rawPosition 0.9, moving up, 0.1 s elapsed and Speed 2 gives 1.1. That
                // flips positive to false and clamps rawPosition to 1, so the next step moves
                // down.
                var nextRawPosition = rawPosition + (positive ? speed : -speed);

                if (nextRawPosition < 0)
                    positive = true;
                else if (nextRawPosition > 1)
                    positive = false;

                rawPosition = Math.Clamp(nextRawPosition, 0, 1);
                // Scales the 0 to 1 value into the range; for example, raw 1 with a range of 0.2
                // to 0.8 gives 0.8. Math.Clamp throws if lower exceeds upper, and the catch then
                // skips the step.
                position = new TimedPosition(currentTime, Math.Clamp(lower + (upper - lower) * rawPosition, lower, upper));
                lastCommandTime = currentTime;

                OnPropertyChanged(nameof(Position));
            }
            catch (Exception) { }
        }

        async Task MoveStrokers(CancellationToken token)
        {
            try
            {
                // One stroke every 1/Speed seconds, so Speed 2 gives 0.5 s. With Speed 0 the
                // seconds are infinite, TimeSpan.FromSeconds throws, and the outer catch drops the
                // step.
                var strokeTime = TimeSpan.FromSeconds(1 / settings.Speed);
                var strokeEndTime = stopwatch.Elapsed + strokeTime;

                var strokePosition = lastStrokeDirection ? settings.ManualModeRange.UpperValue : settings.ManualModeRange.LowerValue;
                var currentPosition = new TimedPosition(strokeEndTime, strokePosition);

                // The move runs from the previous stroke's target and time to this one's. On the
                // first call, lastPosition is the default TimedPosition.
                var move = currentPosition - lastPosition;

                lastStrokeDirection = !lastStrokeDirection;
                lastPosition = currentPosition;

                foreach (var toy in strokers)
                {
                    if (toy.State == DeviceState.Connected)
                    {
                        try
                        {
                            // When edging is on, the whole move is scaled by the toy's
                            // EdgingIntensity before it is sent.
                            await toy.BeginMoveAsync(
                                isEdgingEnabled ? move * toy.EdgingIntensity.Value : move,
                                1);
                        }
                        catch (Exception) { }
                    }
                }

                foreach (var toy in rotators)
                {
                    if (toy.State == DeviceState.Connected)
                    {
                        try
                        {
                            var posDelta = isEdgingEnabled ? move * toy.EdgingIntensity.Value : move;
                            // Rotators turn the same move into a velocity instead of a position.
                            var vel = toy.PredictVelocity(posDelta, 1);
                            await toy.RotateAsync(vel);
                        }
                        catch (Exception) { }
                    }
                }

                // Time spent sending commands counts against the stroke, so the delay covers only
                // what remains. If sending ran over, the next stroke starts at once.
                var waitTime = strokeEndTime - stopwatch.Elapsed;
                if (waitTime > TimeSpan.Zero)
                    await Task.Delay(waitTime, token);
            }
            catch (Exception) { }
        }

        async Task MoveVibrators(CancellationToken token)
        {
            try
            {
                await Task.Delay(10, token);

                foreach (var toy in vibrators)
                {
                    if (toy.State == DeviceState.Connected)
                    {
                        try
                        {
                            // Intensity follows DoGraph's latest position: position 0.8 with
                            // intensity 0.5 sends 0.4. When edging is on, EdgingIntensity replaces
                            // VibrationIntensity.
                            await toy.VibrateAsync(position.Position * (IsEdgingEnabled ? toy.EdgingIntensity.Value : toy.VibrationIntensity.Value));
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
