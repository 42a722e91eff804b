/*
 * Builds the app's tabbed shell from injected pages, choosing which tabs appear and which one
 * opens first from the settings and login state. After construction, settings changes add or
 * remove the web and player tabs while they keep their places in the tab order. Switching to any
 * tab other than the manual one asks the playback manager to start the script player.
 */
using GarreTra.Toys;
using GarreTra.User;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage
    {
        private readonly WebPage webPage;
        private readonly PlayerPage playerPage;
        private readonly ManualPage manualPage;
        private readonly PlaybackManager playbackManager;
        private readonly Settings settings;

        /// <summary>
        /// Tabs are added in a fixed order: web (optional), toys, manual, player (optional),
        /// settings. The insert positions in the settings handler depend on this order.
        /// </summary>
        public MainPage(WebPage webPage, PlayerPage playerPage, ToysPage toysPage, ManualPage manualPage, SettingsPage settingsPage, Settings settings, Session session, PlaybackManager playbackManager)
        {
            if (toysPage == null)
            {
                throw new ArgumentNullException(nameof(toysPage));
            }
            if (settingsPage == null)
            {
                throw new ArgumentNullException(nameof(settingsPage));
            }
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            this.webPage = webPage ?? throw new ArgumentNullException(nameof(webPage));
            this.playerPage = playerPage ?? throw new ArgumentNullException(nameof(playerPage));
            this.manualPage = manualPage ?? throw new ArgumentNullException(nameof(manualPage));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.playbackManager = playbackManager;

            InitializeComponent();

            if (settings.ShowWebBrowser)
            {
                Children.Add(webPage);
            }
            Children.Add(toysPage);
            Children.Add(manualPage);

            // A logged-in session shows the player tab even when the ShowPlayer setting is false.
            bool showPlayer = session.LoggedIn || settings.ShowPlayer;
            if (showPlayer)
            {
                Children.Add(playerPage);
            }

            Children.Add(settingsPage);

            // With autoscan off, the toys tab opens first. Otherwise the player tab opens if it is
            // shown, or the manual tab if it is not.
            if (!settings.AutoscanBleDevices)
            {
                CurrentPage = toysPage;
            }
            else if (showPlayer)
            {
                CurrentPage = playerPage;
            }
            else
            {
                CurrentPage = manualPage;
            }
            // The handler is attached after the first tab is chosen, so setting the first tab does
            // not start the script player.
            CurrentPageChanged += CurrentTabChanged;

            settings.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(Settings.ShowWebBrowser):
                        if (settings.ShowWebBrowser && !Children.Contains(webPage))
                        {
                            // Index 0 puts the web tab back in first place.
                            Children.Insert(0, webPage);
                        }
                        else if (!settings.ShowWebBrowser && Children.Contains(webPage))
                        {
                            Children.Remove(webPage);
                        }
                        break;
                    case nameof(Settings.ShowPlayer):
                        if (settings.ShowPlayer && !Children.Contains(playerPage))
                        {
                            // Settings is always the last tab, so Count - 1 puts the player just
                            // before it. For example, toys, manual, settings gives Count 3 and an
                            // insert at 2.
                            Children.Insert(Children.Count - 1, playerPage);
                            CurrentPage = playerPage;
                        }
                        else if (!settings.ShowPlayer && Children.Contains(playerPage))
                        {
                            // This removes the tab even when the session is logged in.
                            Children.Remove(playerPage);
                        }
                        break;
                }
            };
        }

        /// <summary>
        /// Selects the web tab before navigating, so the page loads where the user can see it.
        /// </summary>
        public void OpenBrowserWithUrl(string url)
        {
            CurrentPage = webPage;
            webPage.NavigateTo(url);
        }

        private async void CurrentTabChanged(object sender, EventArgs e)
        {
            // Every tab except the manual one starts the script player, including the toys and
            // settings tabs.
            if (CurrentPage != manualPage)
            {
                await playbackManager.StartScriptPlayerAsync();
            }
        }
    }
}
