/*
 * Switches between the manual player and the script player. Before starting one, it stops the
 * other, so these methods never leave the two running together. A start is skipped when that
 * player is already running.
 */
using GarreTra.Player;
using GarreTra.Toys.Contracts;
using System;
using System.Threading.Tasks;

namespace GarreTra.Toys
{
    public class PlaybackManager
    {
        public PlaybackManager(ManualPlayer manualPlayer, FunscriptPlayer scriptPlayer)
        {
            this.ManualPlayer = manualPlayer ?? throw new ArgumentNullException(nameof(manualPlayer));
            this.ScriptPlayer = scriptPlayer ?? throw new ArgumentNullException(nameof(scriptPlayer));
        }

        public ManualPlayer ManualPlayer { get; }
        public FunscriptPlayer ScriptPlayer { get; }

        public async Task ToggleManualPlayerAsync()
        {
            // Toggling away from manual playback goes to the script player, not to idle.
            if (ManualPlayer.IsRunning)
                await this.StartScriptPlayerAsync();
            else
                await this.StartManualPlayerAsync();
        }

        public async Task StartScriptPlayerAsync()
        {
            if (ManualPlayer.IsRunning)
                await ManualPlayer.StopAsync();

            if (!ScriptPlayer.IsRunning)
                await ScriptPlayer.StartAsync();
        }

        public async Task StartManualPlayerAsync()
        {
            if (ScriptPlayer.IsRunning)
                await ScriptPlayer.StopAsync();

            if (!ManualPlayer.IsRunning)
                await ManualPlayer.StartAsync();
        }
    }
}
