using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarreTra.Core
{
    /// <summary>
    /// A named service whose work is one pass of LoopImplementationAsync, repeated through a
    /// ContinuousTask between StartAsync and StopAsync.
    /// </summary>
    public abstract class ContinuousTaskBase : BindingsNotifierObject, IStartStopTask, IDisposable
    {
        private readonly ContinuousTask continuousTask;
        private bool isRunning;

        protected ContinuousTaskBase(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            continuousTask = new ContinuousTask(LoopImplementationAsync, name);
        }

        public string Name { get; }

        public bool IsRunning
        {
            get => isRunning;
            private set => SetProperty(ref isRunning, value);
        }

        protected abstract Task LoopImplementationAsync(CancellationToken token);

        /// <summary>
        /// IsRunning is set before the first pass starts, so a pass that checks it sees true.
        /// </summary>
        public virtual Task StartAsync()
        {
            IsRunning = true;
            return continuousTask.StartAsync();
        }

        public virtual async Task StopAsync()
        {
            await continuousTask.StopAsync();
            IsRunning = false;
        }

        public virtual void Dispose()
        {
            continuousTask.Dispose();
            IsRunning = false;
        }
    }
}
