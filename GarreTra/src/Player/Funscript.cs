using System;
using System.Collections.Generic;
using System.Linq;
using GarreTra.Tools;
using GarreTra.Toys;
using Newtonsoft.Json;

namespace GarreTra.Player
{
    /// <summary>
    /// A script of timed positions in the funscript JSON format, sorted by time, with positions
    /// scaled from 0..100 to 0..1.
    /// </summary>
    public sealed class Funscript
    {
        private readonly TimedPosition[] actions;

        private Funscript(string name, TimedPosition[] actions, bool isInvalid)
        {
            Name = name;
            this.actions = actions;
            IsInvalid = isInvalid;
        }

        public string Name { get; }

        /// <summary>
        /// The actions in time order, inversion already applied.
        /// </summary>
        public IReadOnlyList<TimedPosition> Actions => actions;

        /// <summary>
        /// True for a script that was received but could not be read; it holds no actions.
        /// </summary>
        public bool IsInvalid { get; }

        /// <summary>
        /// The time of the last action, or zero for a script without actions.
        /// </summary>
        public TimeSpan Duration => actions.Length > 0 ? actions[actions.Length - 1].Time : TimeSpan.Zero;

        public static Funscript Invalid(string name)
        {
            return new Funscript(name, Array.Empty<TimedPosition>(), true);
        }

        /// <summary>
        /// Reads a funscript, e.g. {"inverted": false, "actions": [{"at": 500, "pos": 100}]}, with
        /// "at" in milliseconds and "pos" from 0 to 100. Returns null when the JSON holds no script
        /// and throws when it is malformed.
        /// </summary>
        public static Funscript? Deserialize(string name, string json)
        {
            var data = JsonConvert.DeserializeObject<FunscriptData>(json);
            if (data?.Actions == null)
            {
                return null;
            }

            var actions = data.Actions
                .Select(x => new TimedPosition(
                    TimeSpan.FromMilliseconds(x.At),
                    MathExtensions.Clamp(data.Inverted ? 1 - x.Pos / 100 : x.Pos / 100, 0, 1)))
                .OrderBy(x => x.Time)
                .ToArray();

            return new Funscript(name, actions, false);
        }

        /// <summary>
        /// Finds the last action at or before the time (previous), the first action after it
        /// (next) and, of those two, the one closest to the time (target), with their indices.
        /// Before the first action previous is null; after the last one next is null.
        /// </summary>
        public (TimedPosition? Previous, TimedPosition? Target, TimedPosition? Next,
            int? PreviousIndex, int? TargetIndex, int? NextIndex) FindClosestPoints(TimeSpan time)
        {
            int nextIndex = FindNextIndex(time);
            int? previous = nextIndex > 0 ? nextIndex - 1 : null;
            int? next = nextIndex < actions.Length ? nextIndex : null;

            int? target;
            if (previous is null || next is null)
            {
                target = previous ?? next;
            }
            else
            {
                target = time - actions[previous.Value].Time < actions[next.Value].Time - time
                    ? previous
                    : next;
            }

            return (At(previous), At(target), At(next), previous, target, next);
        }

        /// <summary>
        /// The position at the time, eased with a cosine between the surrounding actions; before
        /// the first and after the last action it is that action's position.
        /// </summary>
        public double CosineInterpolatePosition(TimeSpan time)
        {
            if (actions.Length == 0)
            {
                return 0;
            }

            int nextIndex = FindNextIndex(time);
            if (nextIndex == 0)
            {
                return actions[0].Position;
            }

            if (nextIndex == actions.Length)
            {
                return actions[actions.Length - 1].Position;
            }

            var from = actions[nextIndex - 1];
            var to = actions[nextIndex];
            var amount = (time - from.Time).TotalMilliseconds / (to.Time - from.Time).TotalMilliseconds;
            var eased = (1 - Math.Cos(amount * Math.PI)) / 2;

            return from.Position + (to.Position - from.Position) * eased;
        }

        /// <summary>
        /// The speed of the move under way at the time, in positions per second (a full 0 to 1
        /// stroke in half a second gives 2); zero outside the script.
        /// </summary>
        public double InterpolateSpeed(TimeSpan time)
        {
            int nextIndex = FindNextIndex(time);
            if (nextIndex == 0 || nextIndex == actions.Length)
            {
                return 0;
            }

            var move = actions[nextIndex] - actions[nextIndex - 1];
            return move.Duration > TimeSpan.Zero ? move.AbsDistance / move.Duration.TotalSeconds : 0;
        }

        /// <summary>
        /// Index of the first action later than the time, or the action count when there is none.
        /// </summary>
        private int FindNextIndex(TimeSpan time)
        {
            int low = 0;
            int high = actions.Length;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (actions[middle].Time <= time)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return low;
        }

        private TimedPosition? At(int? index) => index is { } i ? actions[i] : null;

        private sealed class FunscriptData
        {
            [JsonProperty("inverted")]
            public bool Inverted { get; set; }

            [JsonProperty("actions")]
            public List<FunscriptAction> Actions { get; set; }
        }

        private sealed class FunscriptAction
        {
            [JsonProperty("at")]
            public double At { get; set; }

            [JsonProperty("pos")]
            public double Pos { get; set; }
        }
    }
}
