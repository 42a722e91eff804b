using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarreTra.Core
{
    /// <summary>
    /// Runs one asynchronous pass over and over on the thread pool until stopped. A pass that
    /// throws is logged and the loop goes on with the next pass.
    /// </summary>
    public sealed class ContinuousTask : IDisposable
    {
        private readonly Func<CancellationToken, Task> loop;
        private readonly object stateLock = new object();

        private CancellationTokenSource cancellationTokenSource;
        private Task task;

        public ContinuousTask(Func<CancellationToken, Task> loop, string name)
        {
            this.loop = loop ?? throw new ArgumentNullException(nameof(loop));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public string Name { get; }

        public bool IsRunning
        {
            get
            {
                lock (stateLock)
                {
                    return task != null && !task.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Starting a running loop does nothing.
        /// </summary>
        public Task StartAsync()
        {
            lock (stateLock)
            {
                if (task != null && !task.IsCompleted)
                {
                    return Task.CompletedTask;
                }

                cancellationTokenSource?.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
                var token = cancellationTokenSource.Token;
                task = Task.Run(() => RunAsync(token));
            }

            Log.Info($"{Name} started");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels the loop and waits for the pass in progress to end.
        /// </summary>
        public async Task StopAsync()
        {
            Task running;
            lock (stateLock)
            {
                running = task;
                cancellationTokenSource?.Cancel();
            }

            if (running != null)
            {
                await running;
            }

            Log.Info($"{Name} stopped");
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await loop(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    Log.Error($"{Name} pass failed: {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Cancels the loop without waiting for it.
        /// </summary>
        public void Dispose()
        {
            lock (stateLock)
            {
                cancellationTokenSource?.Cancel();
            }
        }
    }
}
