/*
 * A startable, stoppable command source reporting whether a sender is connected.
 */
using GarreTra.Core;

namespace GarreTra.Commands
{
    public interface ICommandsReceiver: IStartStopTask
    {
        bool IsConnected { get; }
    }
}
