/*
 * Manual-control page that binds its named views to the shared settings, the manual range, and the
 * playback manager's script and manual players, and sends play/pause clicks to the manager.
 */
using GarreTra.Player;
using GarreTra.Toys;
using GarreTra.User;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManualPage : ContentPage {
        private readonly PlaybackManager playbackManager;
        private readonly Settings settings;

        public ManualPage(PlaybackManager playbackManager, Settings settings) {
            this.playbackManager = playbackManager ?? throw new ArgumentNullException(nameof(playbackManager));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));

            InitializeComponent();

            // These assignments must follow InitializeComponent, which creates the named elements.
            Settings.BindingContext = settings;
            ManualModeLock.BindingContext = playbackManager.ScriptPlayer;
            GraphFrame.BindingContext = playbackManager.ManualPlayer;
            ControlButtons.BindingContext = playbackManager.ManualPlayer;
            MinMaxRange.BindingContext = settings.ManualModeRange;
        }

        /// <summary>
        /// Event handlers must return void, so this one is async void; each click toggles the
        /// manual player.
        /// </summary>
        private async void PlayPauseButton_Clicked(object sender, EventArgs args) {
            await this.playbackManager.ToggleManualPlayerAsync();
        }
    }
}
