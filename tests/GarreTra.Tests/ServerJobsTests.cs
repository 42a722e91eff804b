/*
 * Drives the shared, launched app through its pages and Android entry points. Sign-ins, sign-outs,
 * deep links, VR player playback and commands, the web player and the device settings all go
 * against app.Servers and a VrPlayerPeer. Pages are found by name and clicked or typed into on the
 * main thread through OnMain, and results are awaited with Eventually because the app answers
 * asynchronously. Each test takes a snapshot of what it changes and restores it in finally, and
 * OnMainPageChanged records the main pages shown during the test so sign-in flows can be checked
 * page by page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.Webkit;
using GarreTra.Commands;
using GarreTra.Controls;
using GarreTra.Pages;
using GarreTra.Player;
using GarreTra.Source;
using GarreTra.Stubs.Servers;
using GarreTra.Toys;
using GarreTra.Toys.Platforms;
using GarreTra.User;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static GarreTra.Tests.TestSupport;

namespace GarreTra.Tests
{
    /// <summary>
    /// The jobs that go through the servers stand-in and the VR player peer, driven through the
    /// launched app's pages.
    /// </summary>
    [Collection(AppCollection.Name)]
    public sealed class ServerJobsTests : IDisposable
    {
        /// <summary>
        /// A deep link carrying the demo token; its escaped form is what the captcha page address
        /// must end with after a token sign-in.
        /// </summary>
        private const string Link = "garretra://open?token=demo-token";

        private readonly AppFixture app;

        /// <summary>The pages the app showed as its main page during the test, in order.</summary>
        private readonly List<Page> shown = new();

        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so shown only ever
        /// holds pages from the current test.
        /// </summary>
        public ServerJobsTests(AppFixture app)
        {
            this.app = app;
            app.App.PropertyChanged += OnMainPageChanged;
        }

        public void Dispose() => app.App.PropertyChanged -= OnMainPageChanged;

        private void OnMainPageChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only MainPage changes are recorded; other property changes on the app are ignored.
            if (e.PropertyName == nameof(App.MainPage))
                shown.Add(app.App.MainPage);
        }

        private Session Session => app.Get<Session>();
        private Settings Settings => app.Get<Settings>();
        private MainPage Main => app.Get<MainPage>();
        private PlayerPage Player => app.Get<PlayerPage>();
        private WebPage Web => app.Get<WebPage>();
        private HybridWebView WebView => Web.FindByName<HybridWebView>("webViewElement");

        /// <summary>
        /// Main's children are read on the main thread because the tab list changes there when the
        /// player tab is shown or hidden.
        /// </summary>
        private Task<Page[]> TabsAsync() => MainThread.InvokeOnMainThreadAsync(() => Main.Children.ToArray());

        /// <summary>
        /// Single throws when no button, or more than one, shows the text, which fails the test on
        /// a page layout it does not expect.
        /// </summary>
        private static Button ButtonOf(Element element, string text) => All<Button>(element).Single(b => b.Text == text);

        /// <summary>
        /// Logging goes to TextWriter.Null so the peer writes nothing during tests.
        /// </summary>
        private static Task<VrPlayerPeer> StartPeerAsync(bool paused = false) =>
            VrPlayerPeer.StartAsync(new VrPlayerOptions { Paused = paused, Log = TextWriter.Null });

        /// <summary>Closes the peer's video and waits until the app has lost it, as it was before.</summary>
        private async Task LosePeerAsync(VrPlayerPeer peer)
        {
            peer.Stop();
            // The peer is disposed only after the app has noticed the loss, so the next test
            // starts with no player connected.
            await Eventually(() => !app.Get<TimeSyncClient>().IsConnected, "the player lost", 10000);
            peer.Dispose();
        }

        /// <summary>What a test changes on the shared app: the tab, the web page and the keys a sign-in sets.</summary>
        private (Page Tab, string Url, bool? ShowPlayer, bool ShowWebBrowser) Snapshot() =>
            (Main.CurrentPage, Web.Url, Preferences.ContainsKey(nameof(Settings.ShowPlayer)) ? Settings.ShowPlayer : null,
                Preferences.ContainsKey(nameof(Settings.ShowWebBrowser)));

        /// <summary>Signed out, the main page on the tab and web page it had, alerts accepted, demo unpaid again.</summary>
        private async Task RestoreAsync((Page Tab, string Url, bool? ShowPlayer, bool ShowWebBrowser) before)
        {
            // Everything touching pages and settings runs on the main thread.
            await OnMain(() =>
            {
                if (Session.LoggedIn)
                    Session.Logout();
                // When ShowPlayer was never stored, the property is set to false and its key then
                // removed, so the preferences match what they were before.
                Settings.ShowPlayer = before.ShowPlayer ?? false;
                if (before.ShowPlayer == null)
                    Preferences.Remove(nameof(Settings.ShowPlayer));
                // The sign-in stores ShowWebBrowser; the key is removed only when it was absent
                // before the test.
                if (!before.ShowWebBrowser)
                    Preferences.Remove(nameof(Settings.ShowWebBrowser));
                if (Web.Url != before.Url)
                    WebView.NavigateTo(before.Url, true);
                // MainPage is set back first and the tab selected after, since a sign-in may have
                // left the login or loading page in front.
                app.App.MainPage = Main;
                Main.CurrentPage = before.Tab;
            });
            // Alerts are accepted again and demo loses premium, the defaults the other tests rely
            // on.
            AndroidHost.AcceptAlerts = true;
            app.Servers.MakePremium("demo", false);
        }

        /// <summary>The Player tab shown, as a token sign-in leaves it.</summary>
        private Task ShowPlayerTabAsync() => OnMain(() =>
        {
            // ShowPlayer is set before selecting the tab, so the Player page is among Main's
            // children when it becomes current.
            Settings.ShowPlayer = true;
            Main.CurrentPage = Player;
        });

        private async Task SignInAsync(string user, string password)
        {
            var login = app.Get<LoginPage>();
            // The fields are filled only once the login page is in front.
            await Eventually(() => app.App.MainPage == login, "the login page");
            await OnMain(() =>
            {
                login.FindByName<Entry>("Username").Text = user;
                login.FindByName<Entry>("Password").Text = password;
                login.FindByName<Button>("Submit").SendClicked();
            });
        }

        [Fact]
        public async Task Sign_in_from_the_player_page_shows_the_player_tab_and_the_kept_session_signs_in_again()
        {
            var login = app.Get<LoginPage>();
            var before = Snapshot();
            // Demo is made premium; without premium the server refuses the sign-in, as the refusal
            // test shows.
            app.Servers.MakePremium("demo");
            try
            {
                await ShowPlayerTabAsync();
                // Cleared after the tab change so only the pages shown by the sign-in flow are
                // recorded.
                shown.Clear();
                await OnMain(() => ButtonOf(Player, "Sign in").SendClicked());
                await Eventually(() => app.App.MainPage == login, "the login page");

                var submit = login.FindByName<Button>("Submit");
                await OnMain(() => login.FindByName<Entry>("Username").Text = "demo");
                // Submit stays disabled until both the user name and the password are filled.
                Assert.False(submit.IsEnabled);
                await OnMain(() => login.FindByName<Entry>("Password").Text = "demo-pass");
                Assert.True(submit.IsEnabled);
                await OnMain(() => submit.SendClicked());

                await Eventually(() => Session.LoggedIn && app.App.MainPage == Main, "signed in on the main page", 15000);
                // A password sign-in passes through the loading page before the main page comes
                // back.
                Assert.Equal(new[] { typeof(LoginPage), typeof(LoadingPage), typeof(MainPage) }, shown.Select(p => p.GetType()));
                Assert.Contains(Player, await TabsAsync());
                Assert.Equal("Demo Player", Session.ApiResponse.Username);
                // The server logs a password sign-in for demo with an access value of 1.
                Assert.Equal(("password", "demo", 1), (app.Servers.SignIns.Last().Kind, app.Servers.SignIns.Last().Login, app.Servers.SignIns.Last().Access));

                // The next start: the kept session signs in again when the app restores it.
                var next = new Session(app.Get<GarreTra.System.IDevice>(), Settings);
                await next.Restore();
                Assert.True(next.LoggedIn);
                Assert.Equal(("session", "demo"), (app.Servers.SignIns.Last().Kind, app.Servers.SignIns.Last().Login));

                // A listener that fails on the sign-in fails the sign-in instead of leaving it pending.
                var failing = new Session(app.Get<GarreTra.System.IDevice>(), Settings);
                failing.UserUpdated += (_, _) => throw new InvalidOperationException("listener failed");
                // WaitAsync bounds the wait, so a sign-in left pending fails the test after 10 s
                // instead of hanging it.
                await Assert.ThrowsAsync<InvalidOperationException>(() => failing.Login(Session.LoginType.First, "demo", "demo-pass").WaitAsync(TimeSpan.FromSeconds(10)));
                // Two sign-ins at once, as a deep link opened twice makes, both end.
                var twice = new Session(app.Get<GarreTra.System.IDevice>(), Settings);
                // Both calls must finish within 10 s.
                await Task.WhenAll(twice.Login(Session.LoginType.First, "demo", "demo-pass"), twice.Login(Session.LoginType.First, "demo", "demo-pass"))
                    .WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                await RestoreAsync(before);
            }
        }

        [Fact]
        public async Task Refused_sign_ins_show_failed_to_authorize_with_the_reason()
        {
            // The alert count is a baseline, so each round waits for a new alert rather than an
            // old one.
            var alerts = AndroidHost.Alerts.Count;
            try
            {
                foreach (var (user, password, reason) in new[]
                {
                    ("demo", "wrong-pass", "Token is expired or invalid credentials"),
                    ("blocked", "blocked-pass", "Your account is blocked"),
                    ("demo", "demo-pass", "Access only for Premium users"),
                })
                {
                    await OnMain(() => app.App.NavigateToLoginPage());
                    await SignInAsync(user, password);
                    // Each refusal leaves the app on the main page, signed out, with a new alert.
                    await Eventually(() => AndroidHost.Alerts.Count > alerts && app.App.MainPage == Main, "the refusal", 15000);
                    var alert = AndroidHost.Alerts.Last();
                    Assert.Equal("Failed to authorize", alert.Title);
                    Assert.StartsWith(reason, alert.Message);
                    Assert.False(Session.LoggedIn);
                    // The baseline moves up so the next round's wait needs one more alert.
                    alerts = AndroidHost.Alerts.Count;
                }
            }
            finally
            {
                await OnMain(() => app.App.MainPage = Main);
            }
        }

        [Fact]
        public async Task Sign_out_on_the_player_page_hides_the_player_and_drops_the_saved_session_and_the_key()
        {
            var before = Snapshot();
            var unity = app.Get<UnityPlayerSource>();
            app.Servers.MakePremium("demo");
            VrPlayerPeer peer = null;
            try
            {
                // The last argument makes the session saved; the session_id in SecureStorage
                // asserted below depends on it.
                await Session.Login(Session.LoginType.First, "demo", "demo-pass", true);
                await ShowPlayerTabAsync();
                peer = await StartPeerAsync();
                // The peer's script reaching the VR source shows the player is connected and the
                // key worked.
                await Eventually(() => unity.Funscript != null, "the player's script", 10000);
                Assert.NotNull(await SecureStorage.GetAsync("session_id"));

                // The sign-out asks for confirmation, and AcceptAlerts answers yes.
                await OnMain(() => ButtonOf(Player, "Sign out").SendClicked());
                await Eventually(() => !Session.LoggedIn, "signed out");

                Assert.Equal("Are you sure you want to disconnect?", AndroidHost.Alerts.Last().Title);
                Assert.DoesNotContain(Player, await TabsAsync());
                // Signing out deletes the saved session id along with hiding the Player tab.
                Assert.Null(await SecureStorage.GetAsync("session_id"));
                // Without the key the script the app asks for again is sent twice and never read.
                var sent = peer.FunscriptsSent;
                // The wait counts from the sends already made, so only sends after the sign-out
                // count.
                await Eventually(() => peer.FunscriptsSent >= sent + 2, "the script sent again", 10000);
                Assert.Null(unity.Funscript);
            }
            finally
            {
                await RestoreAsync(before);
                if (peer != null)
                    await LosePeerAsync(peer);
            }
        }

        [Fact]
        public async Task Deep_link_intent_and_app_link_sign_in_through_the_loading_page_and_open_the_captcha_page()
        {
            var before = Snapshot();
            app.Servers.MakePremium("demo");
            try
            {
                // The same link comes in two ways, as an Android view intent and as an app link
                // request, and each must sign in the same way.
                foreach (var open in new Func<Task>[]
                {
                    () => AndroidHost.DeliverIntentAsync(app.Activity, new Intent(Intent.ActionView, Android.Net.Uri.Parse(Link))),
                    () => OnMain(() => app.App.SendOnAppLinkRequestReceived(new Uri(Link))),
                })
                {
                    // Cleared each round so shown.First() is this round's first page.
                    shown.Clear();
                    await open();
                    // The token sign-in ends on the web tab at the captcha page, whose address
                    // ends with the escaped link.
                    await Eventually(() => Session.LoggedIn && app.App.MainPage == Main && Main.CurrentPage == Web
                        && Web.Url.StartsWith("https://player-portal.example/#/captcha/?redirect=/app/player/") && Web.Url.EndsWith("%3a%2f%2fopen%2f%3ftoken%3ddemo-token"),
                        "the captcha page signed in", 15000);
                    Assert.IsType<LoadingPage>(shown.First());
                    Assert.Contains(Player, await TabsAsync());
                    Assert.Equal(("token", "demo"), (app.Servers.SignIns.Last().Kind, app.Servers.SignIns.Last().Login));
                    // Signing out and going back to the old page each round lets the second way
                    // start from the same state as the first.
                    await OnMain(() =>
                    {
                        Session.Logout();
                        WebView.NavigateTo(before.Url, true);
                    });
                }
            }
            finally
            {
                await RestoreAsync(before);
            }
        }

        [Fact]
        public async Task Deep_link_with_a_refused_token_alerts_and_opens_the_page_signed_out_on_Ok_or_goes_back_on_Cancel()
        {
            var before = Snapshot();
            // A token the server does not know.
            const string refused = "garretra://open?token=no-such-token";
            try
            {
                // The first round accepts the alert and the second cancels it.
                foreach (var accept in new[] { true, false })
                {
                    var alerts = AndroidHost.Alerts.Count;
                    AndroidHost.AcceptAlerts = accept;
                    await OnMain(() =>
                    {
                        WebView.NavigateTo(before.Url, true);
                        // The last tab is selected first, so on Cancel the test can tell that the
                        // app stayed away from the web tab.
                        Main.CurrentPage = Main.Children.Last();
                        app.App.SendOnAppLinkRequestReceived(new Uri(refused));
                    });
                    await Eventually(() => AndroidHost.Alerts.Count > alerts && app.App.MainPage == Main, "the alert", 15000);
                    Assert.Equal(("Authentication failed", "Token is expired or invalid credentials"), (AndroidHost.Alerts.Last().Title, AndroidHost.Alerts.Last().Message));
                    Assert.False(Session.LoggedIn);
                    // Only Ok opens the web page with the refused token; Cancel leaves both the
                    // tab and the address alone.
                    await Eventually(() => (Main.CurrentPage == Web) == accept && Web.Url.Contains("no-such-token") == accept, "the page opened on Ok only");
                }
            }
            finally
            {
                await RestoreAsync(before);
            }
        }

        [Fact]
        public async Task Vr_playback_shows_on_the_player_page_and_strokes_a_toy_along_the_decrypted_script_until_paused_and_lost()
        {
            var before = Snapshot();
            var unity = app.Get<UnityPlayerSource>();
            var notFound = Player.FindByName<Frame>("PlayerNotFoundMessage");
            var playback = Player.FindByName<StackLayout>("PlaybackLayout");
            var connection = Player.FindByName<StackLayout>("ConnectionLayout");
            var progress = Player.FindByName<ProgressBar>("PlayerProgressBar");
            var graph = Player.FindByName<Xamarin.Forms.Shapes.Polyline>("LatencyGraph");
            // The same file the server sends, read directly so the test can compare the actions.
            var script = Funscript.Deserialize("wave", File.ReadAllText(Path.Combine(ServersData.DataFolder, "scripts", "wave.funscript")));
            // Positions 0–1 scaled to 0–100 bytes: the only values the stroker may receive in byte
            // 3 while it follows the script.
            var positions = script.Actions.Select(a => (byte)Math.Round(a.Position * 100)).ToHashSet();
            app.Servers.MakePremium("demo");
            var (keon, keonDevice) = await app.ConnectAsync<KiirooKeon>("KEON");
            var (edge, edgeDevice) = await app.ConnectAsync<LovenseEdge>("LVS-Edge01");
            VrPlayerPeer peer = null;
            try
            {
                await Session.Login(Session.LoginType.First, "demo", "demo-pass");
                await ShowPlayerTabAsync();
                // With no player connected, only the not-found message is shown.
                Assert.True(notFound.IsVisible && !playback.IsVisible);
                // A script link closed after two bytes is let go, so the player's script is read.
                using (var partial = new TcpClient())
                {
                    // Two bytes are sent and the link closed, so the receiver must give up on it
                    // before the peer's real script arrives.
                    await partial.ConnectAsync(IPAddress.Loopback, FunscriptReceiver.TCP_PORT);
                    await partial.GetStream().WriteAsync(new byte[] { 4, 0 });
                }
                peer = await StartPeerAsync();

                await Eventually(() => !notFound.IsVisible && connection.IsVisible && playback.IsVisible && Player.FindByName<Label>("FunscriptName").Text == "wave.funscript",
                    "the player and its script on the page", 10000);
                Assert.Equal(script.Actions, unity.Funscript.Actions);
                // The latency graph is full at 32 points.
                await Eventually(() => progress.Progress > 0 && graph.Points.Count == 32, "the progress and the latency graph", 5000);
                // Three distinct positions show the stroker really moving, not receiving one value
                // again and again.
                await Eventually(() => keonDevice.Writes.Select(w => w.Data[3]).Distinct().Count() >= 3, "strokes along the script", 5000);
                // Every position written must be one of the script's action positions.
                Assert.Subset(positions, keonDevice.Writes.Select(w => w.Data[3]).ToHashSet());

                peer.Pause();
                // Pausing in the player stops the source and sends the vibrating toy a zero
                // command.
                await Eventually(() => Encoding.ASCII.GetString(edgeDevice.Writes.Last().Data) == "Vibrate:0;" && !unity.IsPlaying, "the toys stopped");

                peer.Stop();
                // Stopping the video resets the whole page: the message is back, the layouts are
                // hidden and the progress is 0.
                await Eventually(() => notFound.IsVisible && !connection.IsVisible && !playback.IsVisible && progress.Progress == 0, "the page reset", 10000);
                Assert.Null(unity.Funscript);
            }
            finally
            {
                if (peer != null)
                    await LosePeerAsync(peer);
                await RestoreAsync(before);
                await AppFixture.ReleaseAsync(keon, keonDevice);
                await AppFixture.ReleaseAsync(edge, edgeDevice);
            }
        }

        [Fact]
        public async Task Player_commands_over_tcp_return_to_base_pause_the_script_and_switch_to_manual_edging()
        {
            var (manual, scriptPlayer) = (app.Get<ManualPlayer>(), app.Get<FunscriptPlayer>());
            var (keon, keonDevice) = await app.ConnectAsync<KiirooKeon>("KEON");
            // The peer starts paused so the script player does not stroke the toy before the
            // commands arrive.
            var peer = await StartPeerAsync(paused: true);
            try
            {
                await Eventually(() => app.Get<TimeSyncClient>().IsConnected, "the player in sync", 10000);
                // A commands link that is closed at once is let go, so the player's next one is read.
                using (var closed = new TcpClient())
                    await closed.ConnectAsync(IPAddress.Loopback, new VrPlayerOptions().CommandsPort);

                // Going by the assertions, the flags are return to base, manual mode, edging and
                // script paused, in that order.
                await peer.SendCommandsAsync(new PlayerCommands(true, false, false, false));
                // The same bytes the executer test expects for a return to base.
                await Eventually(() => keonDevice.Writes.Any(w => Hex(w.Data) == "03 00 19 00"), "the stroker sent to base");

                await peer.SendCommandsAsync(new PlayerCommands(false, false, false, true));
                await Eventually(() => !scriptPlayer.IsRunning, "the script paused");

                await peer.SendCommandsAsync(new PlayerCommands(false, true, true, true));
                // Edging is enabled on both players even though only the manual one runs.
                await Eventually(() => manual.IsRunning && manual.IsEdgingEnabled && scriptPlayer.IsEdgingEnabled, "manual edging");
                // Manual strokes at the edging intensity, 0.6 of each full stroke: up to 60 %, down to 40 %.
                await Eventually(() => keonDevice.Writes.Any(w => w.Data[3] is 60 or 40), "manual edging strokes", 8000);

                // Un-pausing in manual mode leaves the script player stopped (the edging change shows it was read).
                await peer.SendCommandsAsync(new PlayerCommands(false, true, false, false));
                // Edging turning off is the only sign that these commands were read, because the
                // running state does not change.
                await Eventually(() => !manual.IsEdgingEnabled, "the commands read");
                Assert.True(manual.IsRunning && !scriptPlayer.IsRunning);

                // A second receiver cannot listen on the port the app's holds, and does not run.
                var second = new CommandsReceiverManager(app.Get<CommandsExecuter>(), app.Get<TimeSyncClient>());
                await second.StartAsync();
                // StartAsync does not throw when the port is taken; IsRunning stays false, so the
                // test checks that instead.
                Assert.False(second.IsRunning);
                await second.StopAsync();
            }
            finally
            {
                // All flags cleared gives the default: the script player running, and manual mode
                // and edging off.
                await peer.SendCommandsAsync(new PlayerCommands(false, false, false, false));
                await Eventually(() => scriptPlayer.IsRunning && !manual.IsRunning && !manual.IsEdgingEnabled, "the script player back");
                await LosePeerAsync(peer);
                await AppFixture.ReleaseAsync(keon, keonDevice);
            }
        }

        [Fact]
        public async Task Web_player_plays_the_catalogue_script_on_a_toy_pauses_off_the_tab_and_goes_back_then_home()
        {
            var (tab, url, source) = (Main.CurrentPage, Web.Url, app.Get<WebPlayerSource>());
            var entry = Web.FindByName<Entry>("UrlEntry");
            var evaluated = new List<string>();
            // Each script the page is asked to evaluate is recorded, so pause and play on tab
            // changes can be checked.
            EventHandler<Xamarin.Forms.Internals.EvalRequested> onEval = (_, e) => evaluated.Add(e.Script);
            WebView.EvalRequested += onEval;
            // A cookie carrying a session id issued for demo signs the web page in.
            CookieManager.Instance.SetCookie("https://garretra.com/", "auth_jwt=" + app.Servers.IssueSessionId("demo"));
            var (keon, keonDevice) = await app.ConnectAsync<KiirooKeon>("KEON");
            try
            {
                // The browser opens on the last page the user saw.
                await OnMain(() => WebView.NavigateTo("https://garretra.com/scenes", true));
                await OnMain(() => Main.CurrentPage = Web);
                await OnMain(() =>
                {
                    entry.Text = "garretra.com/scenes/1001";
                    // A typed address without a scheme is completed to https when the entry is
                    // submitted.
                    entry.SendCompleted();
                });
                Assert.Equal("https://garretra.com/scenes/1001", Web.Url);

                // InvokeAction sends the app the message the page would send: here the video id
                // and its site, which make the source fetch that scene's script.
                WebView.InvokeAction("VideoId|1001|garretra");
                await Eventually(() => source.Funscript?.Name == "Wave", "the catalogue's script", 10000);
                WebView.InvokeAction("Play");
                // The loop moves the time forward 0.1 s at a time, up to 5 s, and stops early once
                // the stroker has three writes.
                for (var time = 0.0; keonDevice.Writes.Count < 3 && time < 5; time += 0.1)
                {
                    WebView.InvokeAction("Time|" + time.ToString(CultureInfo.InvariantCulture));
                    await Task.Delay(100);
                }
                // 53 is the position of the script's action at 250 ms, as the CSV in the last test
                // shows.
                Assert.Contains((byte)53, keonDevice.Writes.Select(w => w.Data[3]));

                // Leaving the web tab makes the app ask the page to pause; the page then reports
                // the pause on its own.
                await OnMain(() => Main.CurrentPage = Main.Children.Last());
                Assert.Equal("vrPlayerSettings.pause();", evaluated.Last());
                WebView.InvokeAction("Pause");
                await Eventually(() => !source.IsPlaying, "the page paused");
                // Coming back to the tab asks the page to play again.
                await OnMain(() => Main.CurrentPage = Web);
                Assert.Equal("vrPlayerSettings.play();", evaluated.Last());

                // A video the page reports without a scene has no script: the one loaded goes.
                WebView.InvokeAction("VideoId||garretra");
                await Eventually(() => source.Funscript == null, "the script dropped");

                // Back goes through the browser history: first to the scenes list, then to the
                // page before it.
                await AndroidHost.BackPressedAsync(app.Activity);
                Assert.Equal("https://garretra.com/scenes", Web.Url);
                await AndroidHost.BackPressedAsync(app.Activity);
                Assert.Equal("https://garretra.com/", Web.Url);
            }
            finally
            {
                WebView.EvalRequested -= onEval;
                // An empty cookie value signs the page out for later tests.
                CookieManager.Instance.SetCookie("https://garretra.com/", "auth_jwt=");
                await OnMain(() =>
                {
                    WebView.NavigateTo(url, true);
                    Main.CurrentPage = tab;
                });
                await AppFixture.ReleaseAsync(keon, keonDevice);
            }
        }

        [Fact]
        public async Task Web_player_toasts_an_invalid_url_and_a_scene_without_script()
        {
            var (tab, url) = (Main.CurrentPage, Web.Url);
            var entry = Web.FindByName<Entry>("UrlEntry");
            CookieManager.Instance.SetCookie("https://garretra.com/", "auth_jwt=" + app.Servers.IssueSessionId("demo"));
            try
            {
                await OnMain(() => Main.CurrentPage = Web);
                await OnMain(() =>
                {
                    // The space makes the address invalid, so a toast appears and the page does
                    // not navigate.
                    entry.Text = "garretra .com";
                    entry.SendCompleted();
                });
                await Eventually(() => VisualElementExtension.Toasts.LastOrDefault() == "Invalid URL", "the invalid URL toast");
                Assert.Equal(url, Web.Url);

                await OnMain(() => WebView.NavigateTo("https://garretra.com/scenes/1003", false));
                // Scene 1003 has no script on the server, so loading fails with a toast and the
                // source stays without a script.
                WebView.InvokeAction("VideoId|1003|garretra");
                await Eventually(() => VisualElementExtension.Toasts.LastOrDefault() == "Failed to load script.", "the failure toast", 10000);
                Assert.Null(app.Get<WebPlayerSource>().Funscript);
            }
            finally
            {
                CookieManager.Instance.SetCookie("https://garretra.com/", "auth_jwt=");
                await OnMain(() =>
                {
                    WebView.NavigateTo(url, true);
                    Main.CurrentPage = tab;
                });
            }
        }

        [Fact]
        public async Task Handy_enabled_with_a_key_on_the_settings_page_prepares_the_script_and_follows_play_and_pause()
        {
            var (tab, source) = (Main.CurrentPage, app.Get<WebPlayerSource>());
            var page = app.Get<SettingsPage>();
            // The settings frame is found by StyleId, and its only switch and only entry are the
            // enable toggle and the key.
            var frame = All<Frame>(page).Single(f => f.StyleId == "HandySettingsFrame");
            var (enable, key) = (All<Switch>(frame).Single(), All<Entry>(frame).Single());
            // The previous setting and the toast count are kept, so the setting can be restored
            // and only new toasts checked.
            var (wasEnabled, toasts) = (Settings.HandyEnabled, VisualElementExtension.Toasts.Count);
            var handy = app.Servers.GetHandy("handy-demo");
            // A script the web page loaded.
            source.SetFunscript(Funscript.Deserialize("Wave", File.ReadAllText(Path.Combine(ServersData.DataFolder, "scripts", "wave.funscript"))));
            try
            {
                await OnMain(() =>
                {
                    Main.CurrentPage = page;
                    // The switch is turned off before the key is typed and on after it, so
                    // enabling happens with this key set.
                    enable.IsToggled = false;
                    key.Text = "handy-demo";
                    enable.IsToggled = true;
                });
                await Eventually(() => handy.ScriptName == "Wave", "the script prepared", 15000);
                Assert.Equal(4, handy.Mode);
                Assert.Equal(new[] { "Handy connecting", "Handy connected" }, VisualElementExtension.Toasts.Skip(toasts).Where(t => t.StartsWith("Handy")).Take(2));
                // The uploaded file is found among the stored files by the end of the script
                // address the device got.
                var csv = Encoding.UTF8.GetString(app.Servers.StoredFiles.Single(f => handy.ScriptUrl.EndsWith(f.Key)).Value);
                // The script is sent as time,position rows; the first two are 0 ms at 10 and 250
                // ms at 53.
                Assert.StartsWith("0,10\n250,53\n", csv);

                // Start and stop on the web source are passed on to the device as play and pause.
                source.OnStart();
                await Eventually(() => handy.Playing, "syncPlay play");
                source.OnStop();
                await Eventually(() => !handy.Playing, "syncPlay pause");

                // Changing the key to one the server does not know reports the device as not
                // connected.
                await OnMain(() => key.Text = "no-such-key");
                await Eventually(() => VisualElementExtension.Toasts.Skip(toasts).Any(t => t.Contains("Device is not connected")), "the unknown key told", 15000);
            }
            finally
            {
                // The source is reset so the wave script does not leak into other tests, and the
                // setting goes back to its earlier value.
                source.Reset();
                await OnMain(() =>
                {
                    key.Text = null;
                    Settings.HandyEnabled = wasEnabled;
                    Main.CurrentPage = tab;
                });
            }
        }
    }
}
