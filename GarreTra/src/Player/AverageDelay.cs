using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreTra.Player
{
    /// <summary>
    /// The mean of the most recent delay samples; safe to feed from one thread and read from
    /// another.
    /// </summary>
    public sealed class AverageDelay
    {
        private const int SampleCount = 10;

        private readonly Queue<TimeSpan> samples = new Queue<TimeSpan>(SampleCount);
        private readonly object samplesLock = new object();
        private TimeSpan value;

        /// <summary>
        /// The average of the last samples, or zero with none since the last reset.
        /// </summary>
        public TimeSpan Value
        {
            get
            {
                lock (samplesLock)
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// Adds a sample, dropping the oldest once the window is full, and returns the new average.
        /// </summary>
        public TimeSpan ComputeAverage(TimeSpan delay)
        {
            lock (samplesLock)
            {
                if (samples.Count == SampleCount)
                {
                    samples.Dequeue();
                }

                samples.Enqueue(delay);
                value = TimeSpan.FromTicks((long)samples.Average(x => x.Ticks));
                return value;
            }
        }

        public void Reset()
        {
            lock (samplesLock)
            {
                samples.Clear();
                value = TimeSpan.Zero;
            }
        }
    }
}
