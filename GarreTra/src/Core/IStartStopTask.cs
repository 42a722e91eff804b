/*
 * Named start/stop contract for background services, with a running flag.
 */
using System.Threading.Tasks;

namespace GarreTra.Core
{
    public interface IStartStopTask
    {
        string Name { get; }
        bool IsRunning { get; }
        Task StartAsync();
        Task StopAsync();
    }
}
