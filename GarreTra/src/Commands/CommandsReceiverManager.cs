/*
 * Owns a CommandsReceiverV3 built with this manager as its command gate, and passes start, stop
 * and the running state straight through to it.
 */
using System;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Player;

namespace GarreTra.Commands
{
    /// <summary>
    /// Runs the commands receiver and lets it execute commands only while it is connected.
    /// </summary>
    public sealed class CommandsReceiverManager : IStartStopTask, ICanExecuteCommand
    {
        private readonly ICommandsReceiver receiver;

        public CommandsReceiverManager(CommandsExecuter commandsExecuter, TimeSyncClient timeSyncClient)
        {
            receiver = new CommandsReceiverV3(this, commandsExecuter, timeSyncClient);
        }

        public string Name => nameof(CommandsReceiverManager);

        public bool IsRunning => receiver.IsRunning;

        public Task StartAsync() => receiver.StartAsync();

        public Task StopAsync() => receiver.StopAsync();

        /// <summary>
        /// True only when asked by the receiver this manager created, and only while that receiver
        /// reports a connection; any other object gets false.
        /// </summary>
        public bool CanExecute(object receiver) => receiver == this.receiver && this.receiver.IsConnected;
    }
}
