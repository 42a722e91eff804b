/*
 * Each call to ExecuteAsync compares the incoming status with the one kept from the previous call
 * through GetChanges, then awaits the action for every changed flag one after another, in the
 * order return to base, pause, manual mode, edging. The status is stored only after all of those
 * actions have finished. If an action throws, the old status stays, so the same changes are found
 * and tried again on the next call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarreTra.Toys;

namespace GarreTra.Commands
{
    /// <summary>
    /// Turns the VR player's command status into actions on the toys and players. Only what
    /// changed since the last status is acted on; the first status is compared with all off.
    /// </summary>
    public sealed class CommandsExecuter
    {
        private readonly ToysContainer toysContainer;
        private readonly PlaybackManager playbackManager;

        private CommandsStatus lastStatus = new();

        public CommandsExecuter(ToysContainer toysContainer, PlaybackManager playbackManager)
        {
            this.toysContainer = toysContainer ?? throw new ArgumentNullException(nameof(toysContainer));
            this.playbackManager = playbackManager ?? throw new ArgumentNullException(nameof(playbackManager));
        }

        public async Task ExecuteAsync(CommandsStatus status)
        {
            // The actions run one at a time, so each one sees the players as the actions before it
            // left them.
            foreach (CommandType command in GetChanges(lastStatus, status))
            {
                await ExecuteAsync(command, status);
            }

            lastStatus = status;
        }

        private static IEnumerable<CommandType> GetChanges(CommandsStatus last, CommandsStatus status)
        {
            // The order of these checks is the order of execution. For example, going from paused
            // with manual mode off to unpaused with manual mode on first runs PauseScript, which
            // does nothing because ManualMode is already true, and then ManualMode, which starts
            // the manual player.
            if (status.ReturnToBase != last.ReturnToBase)
                yield return CommandType.ReturnToBase;
            if (status.ScriptPaused != last.ScriptPaused)
                yield return CommandType.PauseScript;
            if (status.ManualMode != last.ManualMode)
                yield return CommandType.ManualMode;
            if (status.EdgingMode != last.EdgingMode)
                yield return CommandType.EdgingMode;
        }

        private Task ExecuteAsync(CommandType command, CommandsStatus status)
        {
            switch (command)
            {
                case CommandType.ReturnToBase:
                    // Only turning the flag on moves the toys; clearing it is a change that does
                    // nothing.
                    return status.ReturnToBase ? toysContainer.MoveToysToBaseAsync() : Task.CompletedTask;
                case CommandType.PauseScript:
                    // In manual mode the script player stays stopped, so both never drive the toys at once.
                    return status.ScriptPaused
                        ? playbackManager.ScriptPlayer.StopAsync()
                        : status.ManualMode ? Task.CompletedTask : playbackManager.ScriptPlayer.StartAsync();
                case CommandType.ManualMode:
                    return status.ManualMode
                        ? playbackManager.StartManualPlayerAsync()
                        : playbackManager.StartScriptPlayerAsync();
                case CommandType.EdgingMode:
                    // Both players get the flag, so the setting holds whichever player is started
                    // later.
                    playbackManager.ManualPlayer.IsEdgingEnabled = status.EdgingMode;
                    playbackManager.ScriptPlayer.IsEdgingEnabled = status.EdgingMode;
                    return Task.CompletedTask;
                default:
                    throw new ArgumentOutOfRangeException(nameof(command), command, null);
            }
        }
    }
}
