using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android;
using Android.App;
using GarreTra.Pages;
using GarreTra.Pages.Elements;
using GarreTra.Player;
using GarreTra.Source;
using GarreTra.Toys;
using GarreTra.Toys.Contracts;
using GarreTra.Toys.Platforms;
using GarreTra.User;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static GarreTra.Tests.TestSupport;

namespace GarreTra.Tests
{
    /// <summary>
    /// The jobs on the phone's own pages and platform, driven through the launched app.
    /// </summary>
    [Collection(AppCollection.Name)]
    public sealed class PhoneJobsTests
    {
        private readonly AppFixture app;

        public PhoneJobsTests(AppFixture app) => this.app = app;

        /// <summary>
        /// Resolved from the app's services on each use; tests compare it by reference with
        /// App.Current.MainPage to tell whether the main page is the one shown.
        /// </summary>
        private MainPage Main => app.Get<MainPage>();

        /// <summary>
        /// True only when the latest alert has this title and its result task has completed, so an
        /// earlier alert with the same title, or one still waiting for an answer, does not count.
        /// </summary>
        private static bool Answered(string title) => AndroidHost.Alerts.LastOrDefault() is { } alert && alert.Title == title && alert.Result.Task.IsCompleted;

        private static bool ServiceRuns() => AndroidHost.RunningServices.Any(s => s is AndroidOS.ForegroundPlaybackService);

        /// <summary>
        /// A two-action script from position 0 at time 0 to position 100 at ms; Script("wave",
        /// 90000) lasts 90 s, which the playback notification shows as 00:01:30.
        /// </summary>
        private static Funscript Script(string name, int ms) =>
            Funscript.Deserialize(name, $"{{\"actions\":[{{\"at\":0,\"pos\":0}},{{\"at\":{ms},\"pos\":100}}]}}");

        [Fact]
        public async Task Devices_tab_Scan_and_Stop_swap_and_each_family_connects_to_the_top_saying_hello_when_set()
        {
            var container = app.Get<ToysContainer>();
            var page = app.Get<ToysPage>();
            var previous = await ShowAsync(page);
            var stop = Find<Button>(page, b => b.Text == "Stop");
            var scan = Find<Button>(page, b => b.Text == "Scan");
            var toys = new List<(IBluetoothToy, SimulatedDevice)>();
            try
            {
                // The scan is stopped and confirmed stopped first, so the two BeginScanning calls
                // below are the only source of the scan that Stop must end.
                container.StopScanning();
                await Eventually(() => !container.IsScanning, "no scan");
                // Two calls at once, as a lost toy's two events make, start one scan, which Stop stops.
                container.BeginScanning();
                container.BeginScanning();
                await Eventually(() => stop.IsVisible && !scan.IsVisible, "Stop shown while scanning");
                await OnMain(() => stop.SendClicked());
                await Eventually(() => !container.IsScanning, "the scan stopped");
                Assert.True(scan.IsVisible && !stop.IsVisible);

                // Kiiroo, Vorze and Lovense; only the last connects with the hello strokes on.
                foreach (var name in new[] { "KEON", "CycSA", "LVS-Edge01" })
                {
                    // Hello strokes are on only for the last peripheral, so it alone should
                    // receive writes and the first two must show none at the end.
                    app.Get<Settings>().DoHelloStrokes = name == "LVS-Edge01";
                    var device = BleSimulator.AddPeripheral(name);
                    // The one toy whose CanConnect accepts this peripheral is the toy expected to
                    // connect; Single fails if none or several accept it.
                    var toy = container.Toys.OfType<IBluetoothToy>().Single(t => t.CanConnect(device));
                    // Only the first peripheral arrives while stopped; once Scan is clicked the
                    // scan keeps running, so later peripherals connect without another click.
                    if (scan.IsVisible)
                    {
                        // Stopped, nothing that comes into range connects until Scan.
                        await Task.Delay(300);
                        Assert.Equal(DeviceState.Disconnected, toy.State);
                        await OnMain(() => scan.SendClicked());
                    }
                    toys.Add((toy, device));
                    await Eventually(() => toy.State == DeviceState.Connected, name + " connected");
                    Assert.True(container.IsScanning && stop.IsVisible && !scan.IsVisible);
                    // Each newly connected toy moves to index 0 of the list, ahead of those
                    // connected before it.
                    Assert.Same(toy, container.Toys[0]);
                }

                // The hello is two writes; the first is the ASCII command Vibrate:10;, and the
                // first two peripherals, connected with hello strokes off, got no writes at all.
                await Eventually(() => toys[2].Item2.Writes.Count == 2, "the Edge's hello");
                Assert.Equal("Vibrate:10;", Encoding.ASCII.GetString(toys[2].Item2.Writes[0].Data));
                Assert.Empty(toys[0].Item2.Writes.Concat(toys[1].Item2.Writes));
            }
            finally
            {
                // Hello strokes go back off, as the fixture set them, and every connected
                // peripheral is released even when an assert failed midway.
                app.Get<Settings>().DoHelloStrokes = false;
                foreach (var (toy, device) in toys)
                    await AppFixture.ReleaseAsync(toy, device);
                await ShowAsync(previous);
            }
        }

        [Fact]
        public async Task Devices_tab_rescans_on_a_lost_connection_shows_Bluetooth_off_and_draws_the_RSSI()
        {
            var container = app.Get<ToysContainer>();
            var page = app.Get<ToysPage>();
            var previous = await ShowAsync(page);
            var (keon, device) = await app.ConnectAsync<KiirooKeon>("KEON");
            try
            {
                // The row is built from the list's template, and SendAppearing and
                // SendDisappearing stand for the row coming into and leaving view, as the renderer
                // would raise them.
                var cell = await RowAsync(keon);
                await OnMain(() => cell.SendAppearing());
                device.Rssi = -75;
                var graph = cell.FindByName<Xamarin.Forms.Shapes.Polygon>("RssiGraph");
                // -75 dBm is half the graph's 48 height.
                await Eventually(() => OnMainResult(() => graph.Points.Count(p => p.Y == 24)).Result > 0, "the RSSI graph", 10000);
                await OnMain(() => cell.SendDisappearing());

                // With the scan stopped beforehand, the scan seen after the lost connection can
                // only have been started by the loss, which then reconnects the same peripheral.
                container.StopScanning();
                await Eventually(() => !container.IsScanning, "the scan stopped");
                BleSimulator.LoseConnection(device);
                await Eventually(() => container.IsScanning, "a new scan");
                await Eventually(() => device.State == DeviceState.Connected && keon.State == DeviceState.Connected, "the KEON back");

                // A lost Lovense toy, whose advertised name is not its Name, moves behind the toys with a signal.
                var (hush, hushDevice) = await app.ConnectAsync<LovenseHush>("LVS-Z22");
                // A fresh connection puts the toy first; once released it must sort below the
                // stroker, which is still connected and has a signal.
                Assert.Same(hush, container.Toys[0]);
                await AppFixture.ReleaseAsync(hush, hushDevice);
                Assert.True(container.Toys.IndexOf(hush) > container.Toys.IndexOf(keon));

                // Bluetooth off must show the disabled message, disable Scan and end the scan;
                // turning it on again hides the message and enables Scan.
                var message = page.FindByName<Frame>("BluetoothDisabledMessage");
                var scan = Find<Button>(page, b => b.Text == "Scan");
                BleSimulator.SetState(BluetoothState.Off);
                await Eventually(() => message.IsVisible && !scan.IsEnabled && !container.IsScanning, "Bluetooth off shown");
                BleSimulator.SetState(BluetoothState.On);
                await Eventually(() => !message.IsVisible && scan.IsEnabled, "Bluetooth on again");
            }
            finally
            {
                // Bluetooth is switched on again before releasing, so the peripheral is released
                // and later tests run with an adapter that is on even if an assert failed while it
                // was off.
                BleSimulator.SetState(BluetoothState.On);
                await AppFixture.ReleaseAsync(keon, device);
                await ShowAsync(previous);
            }
        }

        [Fact]
        public async Task Tapping_a_connected_toy_opens_its_settings_which_Close_saves_for_the_toy()
        {
            var (keon, device) = await app.ConnectAsync<KiirooKeon>("KEON");
            var previous = Main.CurrentPage;
            try
            {
                // The toy's cards come back in the order of its Settings, so views[1] is the
                // stroking range card.
                var views = await OpenToySettingsAsync(keon);
                Assert.Equal("Kiiroo Keon", App.Current.MainPage.Title);
                // The Stroking Range is the second card, a range slider.
                var range = Find<RangeSlider>(views[1], _ => true);
                // Both thumbs are set in one main-thread step; the assert after Close reads them
                // from the toy's preference keys.
                await OnMain(() => (range.LowerValue, range.UpperValue) = (0.2, 0.6));
                await CloseAsync();
                Assert.Equal((0.2, 0.6), (Preferences.Get("KiirooKeon.UserRange.Lower", 0d), Preferences.Get("KiirooKeon.UserRange.Upper", 0d)));

                // The manual strokes go from the lower to the upper end of the saved range.
                await app.Get<PlaybackManager>().StartManualPlayerAsync();
                // Data[3] is the byte these tests read as the stroke position: the saved range 0.2
                // to 0.6 maps to 20 and 60, so one write reaches 60 and none leaves 20..60.
                await Eventually(() => device.Writes.Any(w => w.Data[3] == 60), "a stroke to the upper end");
                Assert.All(device.Writes, w => Assert.InRange(w.Data[3], 20, 60));
            }
            finally
            {
                // Handing back to the script player ends the manual strokes before the range and
                // its stored keys are reset, so later tests stroke the full range.
                await app.Get<PlaybackManager>().StartScriptPlayerAsync();
                (keon.UserRange.LowerValue, keon.UserRange.UpperValue) = (0, 1);
                Preferences.Remove("KiirooKeon.UserRange.Lower");
                Preferences.Remove("KiirooKeon.UserRange.Upper");
                await AppFixture.ReleaseAsync(keon, device);
                await ShowAsync(previous);
            }
        }

        [Fact]
        public async Task Toy_settings_of_a_vibrator_set_its_mode_and_intensity_and_a_disconnected_toy_opens_none()
        {
            var (edge, device) = await app.ConnectAsync<LovenseEdge>("LVS-Edge01");
            var previous = Main.CurrentPage;
            try
            {
                var views = await OpenToySettingsAsync(edge);
                // views[1] holds the intensity slider and views[2] the mode picker; SelectedIndex
                // 2 is the Speed entry, as the assert after Close confirms.
                var intensity = Find<Slider>(views[1], _ => true);
                var mode = Find<Picker>(views[2], _ => true);
                await OnMain(() =>
                {
                    intensity.Value = 0.5;
                    mode.SelectedIndex = 2;
                });
                await CloseAsync();
                Assert.Equal((VibrationMode.Speed, "Speed"), (edge.VibrationMode.Value, Preferences.Get("LovenseEdge.VibrationMode", "")));

                // Half the intensity: the manual vibrations rise to level 10 of 20 and fall back.
                await app.Get<PlaybackManager>().StartManualPlayerAsync();
                // Each write is ASCII text such as Vibrate:10;, so [8..^1] drops the
                // eight-character Vibrate: prefix and the trailing semicolon, leaving 10.
                int[] Levels() => device.Writes.Select(w => int.Parse(Encoding.ASCII.GetString(w.Data)[8..^1])).ToArray();
                // A full stroke is seen when a level below 10 follows the first level of 10 or
                // more, that is, the vibration rose to its peak and fell back.
                await Eventually(() => Levels().SkipWhile(l => l < 10).Any(l => l < 10), "a full manual stroke", 15000);
                // At intensity 0.5 the peak is 10, half of the 20 levels.
                Assert.Equal(10, Levels().Max());

                // A toy that is not connected opens nothing.
                var idle = app.Get<ToysContainer>().Toys.First(t => t.State == DeviceState.Disconnected);
                await TapAsync(await RowAsync(idle));
                Assert.Same(Main, App.Current.MainPage);
            }
            finally
            {
                // The script player takes over first, then intensity and mode return to 1 and
                // Position and their stored keys are removed.
                await app.Get<PlaybackManager>().StartScriptPlayerAsync();
                (edge.VibrationIntensity.Value, edge.VibrationMode.Value) = (1, VibrationMode.Position);
                Preferences.Remove("LovenseEdge.VibrationIntensity");
                Preferences.Remove("LovenseEdge.VibrationMode");
                await AppFixture.ReleaseAsync(edge, device);
                await ShowAsync(previous);
            }
        }

        [Fact]
        public async Task Manual_tab_plays_at_its_speed_and_range_shows_the_banner_and_hands_back_to_the_script()
        {
            var page = app.Get<ManualPage>();
            var manual = app.Get<ManualPlayer>();
            var script = app.Get<FunscriptPlayer>();
            var web = app.Get<WebPlayerSource>();
            var (keon, device) = await app.ConnectAsync<KiirooKeon>("KEON");
            var (cyclone, cycloneDevice) = await app.ConnectAsync<VorzeCycloneSa>("CycSA");
            var previous = await ShowAsync(page);
            var play = Find<Button>(page, b => b.Text == "Play");
            var pause = Find<Button>(page, b => b.Text == "Pause");
            var range = page.FindByName<RangeSlider>("MinMaxRange");
            try
            {
                // Speed 2 and the Play click run in one main-thread step, so the player starts
                // with the faster speed already set.
                await OnMain(() =>
                {
                    page.FindByName<Slider>("Speed").Value = 2;
                    play.SendClicked();
                });
                await Eventually(() => manual.IsRunning && !script.IsRunning && pause.IsVisible && !play.IsVisible, "the manual player");
                // Full strokes in half a second: KEON speed about 37, where one second gives 17.
                await Eventually(() => device.Writes.Any(w => w.Data[2] > 17 && w.Data[3] == 100), "faster strokes");
                // The Cyclone turns a full stroke in 0.5 s at 1 / 0.5 / 4 of its top speed: 50, not 100.
                cycloneDevice.ClearWrites();
                await Eventually(() => cycloneDevice.Writes.Count > 1, "the Cyclone's turns");
                // Masking with 0x7F keeps the low seven bits, where the test reads the rotator's
                // speed; each write must lie between 40 and 50.
                Assert.All(cycloneDevice.Writes, w => Assert.InRange(w.Data[2] & 0x7F, 40, 50));

                // Range 0.25 to 0.75 maps positions to 25 and 75; writes are cleared so that only
                // strokes after the change are checked, and every write after the first must sit
                // at one end.
                await OnMain(() => (range.LowerValue, range.UpperValue) = (0.25, 0.75));
                device.ClearWrites();
                await Eventually(() => device.Writes.Count(w => w.Data[3] == 75) > 1, "strokes in the range");
                Assert.All(device.Writes.Skip(1), w => Assert.True(w.Data[3] == 25 || w.Data[3] == 75));

                await OnMain(() => pause.SendClicked());
                await Eventually(() => !manual.IsRunning && play.IsVisible, "the manual player paused");
                // Pausing stops the rotator too.
                await Eventually(() => Hex(cycloneDevice.Writes.Last().Data) == "01 01 00", "the Cyclone stopped");

                // The lock banner stays hidden while no script plays; giving the web source a 60 s
                // script and starting it must show it.
                var banner = page.FindByName<Frame>("ManualModeLock");
                Assert.False(banner.IsVisible);
                web.SetFunscript(Script("page", 60000));
                web.OnStart();
                await Eventually(() => banner.IsVisible, "the banner while a script plays");

                // Even with a script playing, Play starts the manual player, and switching to
                // another tab hands playback back to the script player.
                await OnMain(() => play.SendClicked());
                await Eventually(() => manual.IsRunning, "the manual player");
                await OnMain(() => Main.CurrentPage = app.Get<ToysPage>());
                await Eventually(() => script.IsRunning && !manual.IsRunning, "the script player back");
            }
            finally
            {
                // The web source is reset first so no script keeps playing; speed and range go
                // back to 1 and 0..1 on the main thread before the script player takes over.
                web.Reset();
                await OnMain(() =>
                {
                    page.FindByName<Slider>("Speed").Value = 1;
                    (range.LowerValue, range.UpperValue) = (0, 1);
                });
                await app.Get<PlaybackManager>().StartScriptPlayerAsync();
                await AppFixture.ReleaseAsync(keon, device);
                await AppFixture.ReleaseAsync(cyclone, cycloneDevice);
                await ShowAsync(previous);
            }
        }

        [Fact]
        public async Task Settings_tab_binds_and_stores_each_setting_resets_on_Ok_and_shows_the_version()
        {
            var settings = app.Get<Settings>();
            var page = app.Get<SettingsPage>();
            // Every setting the test changes is captured here and written back in finally.
            var saved = (settings.ScriptDelay, settings.RunInBackground, settings.AutoscanBleDevices, settings.KeepScreenOn, settings.DoHelloStrokes, settings.HandyEnabled, settings.HandyKey, settings.Url);
            var previous = await ShowAsync(page);
            // Finds the horizontal row with a label showing the header and takes its only switch;
            // Single throws if that row holds no switch or several.
            Switch SwitchOf(string header) => All<Switch>(Find<StackLayout>(page, row => row.Orientation == StackOrientation.Horizontal
                && All<Label>(row).Any(l => l.Text == header))).Single();
            // Each pair holds a switch's header and the preference key its setter writes.
            var toggles = new[] { ("Run In Background", "RunInBackground"), ("Scan devices at Start Up", "AutoscanBleDevices"),
                ("Keep Screen On", "KeepScreenOn"), ("Send \"Hello Strokes\"", "DoHelloStrokes"), ("Enable Handy", "HandyEnabled") };
            var reset = Find<Button>(page, b => b.Text == "Reset");
            try
            {
                Assert.Equal($"Version {App.VERSION} (build-{AppInfo.BuildString})", Find<Label>(page, l => l.StyleId == "VersionInfo").Text);
                // The switches' states are read before flipping, so the test works whatever
                // earlier tests left.
                var before = toggles.Select(t => SwitchOf(t.Item1).IsToggled).ToArray();
                await OnMain(() =>
                {
                    Find<Stepper>(page, _ => true).Value = 30;
                    foreach (var (header, _) in toggles)
                        SwitchOf(header).IsToggled ^= true;
                    // The key is typed with surrounding spaces; the stored handy-new shows the
                    // setter trims them.
                    Find<Entry>(page, _ => true).Text = " handy-new ";
                });
                // Each setter stores its value under the setting's name.
                Assert.Equal(before.Select(on => !on), toggles.Select((t, i) => Preferences.Get(t.Item2, before[i])));
                // Stepper 30 appears as the label 30 ms and is stored under ScriptDelay, and the
                // KeepScreenOn setting is passed on to DeviceDisplay.
                Assert.Equal((30, "30 ms", "handy-new", settings.KeepScreenOn),
                    (Preferences.Get("ScriptDelay", 0), Find<Label>(page, l => l.Text?.EndsWith(" ms") == true).Text, Preferences.Get("HandyKey", ""), DeviceDisplay.KeepScreenOn));

                // Reset asks first: Cancel keeps everything, Ok restores Reset's values.
                AndroidHost.AcceptAlerts = false;
                await OnMain(() => reset.SendClicked());
                await Eventually(() => Answered("Reset preferences?"), "the question");
                Assert.Equal(30, settings.ScriptDelay);
                // Accepted, Reset empties Url, which is awaited as the sign it ran; the switches
                // then show Reset's values in the order of toggles.
                AndroidHost.AcceptAlerts = true;
                await OnMain(() => reset.SendClicked());
                await Eventually(() => settings.Url == string.Empty, "the reset");
                Assert.Equal(new[] { true, true, false, true, false }, toggles.Select(t => SwitchOf(t.Item1).IsToggled));

                // The Dark Theme switch swaps the single merged resource dictionary between the
                // light and the dark theme.
                await OnMain(() => SwitchOf("Dark Theme").IsToggled = false);
                Assert.IsType<Themes.LightTheme>(App.Current.Resources.MergedDictionaries.Single());
                await OnMain(() => SwitchOf("Dark Theme").IsToggled = true);
                Assert.IsType<Themes.DarkTheme>(App.Current.Resources.MergedDictionaries.Single());
            }
            finally
            {
                // Alerts are accepted again and the saved values are written back on the main
                // thread, together with the tab shown before.
                AndroidHost.AcceptAlerts = true;
                await OnMain(() =>
                {
                    (settings.ScriptDelay, settings.RunInBackground, settings.AutoscanBleDevices, settings.KeepScreenOn) = (saved.ScriptDelay, saved.RunInBackground, saved.AutoscanBleDevices, saved.KeepScreenOn);
                    (settings.DoHelloStrokes, settings.HandyEnabled, settings.HandyKey, settings.Url) = (saved.DoHelloStrokes, saved.HandyEnabled, saved.HandyKey, saved.Url);
                    Main.CurrentPage = previous;
                });
            }
        }

        [Fact]
        public async Task Sleep_signed_in_runs_the_foreground_service_its_notices_follow_the_script_until_Bluetooth_goes()
        {
            var web = app.Get<WebPlayerSource>();
            // Notifications posted before this point are skipped, so Last sees only what this test
            // caused; a null tag selects the service's untagged notification.
            var seen = AndroidHost.Notifications.Count;
            Notification Last(string tag) => AndroidHost.Notifications.Skip(seen).LastOrDefault(n => n.Tag == tag)?.Notification;
            await SignInAsync();
            try
            {
                // Run In Background must be on for the service to start when the activity stops,
                // which stands for the app going to sleep.
                Assert.True(app.Get<Settings>().RunInBackground);
                await AndroidHost.StopAsync(app.Activity);
                await Eventually(() => ServiceRuns() && Last(null)?.Title == "Waiting for player to connect...", "the foreground service");

                web.SetFunscript(Script("wave", 90000));
                await Eventually(() => Last("Playback")?.Title == "wave", "the script's notification");
                // Before OnStart the 90 s script shows 00:00:00 / 00:01:30 and Paused; after
                // OnStart it shows Playing.
                Assert.Equal(("00:00:00 / 00:01:30", "Paused"), (Last("Playback").Text, Last("Playback").SubText));
                web.UpdateTime("30");
                web.OnStart();
                await Eventually(() => Last("Playback")?.SubText == "Playing", "the playback's notification");

                // With Bluetooth off the service stops and an Issue notification says Bluetooth
                // shut down.
                BleSimulator.SetState(BluetoothState.Off);
                await Eventually(() => !ServiceRuns(), "the service stopped");
                Assert.Contains(AndroidHost.Notifications.Skip(seen), n => n.Tag == "Issue" && n.Notification.Text == "Bluetooth shut down");
            }
            finally
            {
                // The script is cleared and the session signed out before RecoverAsync restores
                // connectivity and waits for the app to see it.
                web.Reset();
                await SignOutAsync();
                await RecoverAsync();
            }
        }

        [Fact]
        public async Task Sleep_stops_the_services_only_without_Run_In_Background_and_a_WiFi_loss_stops_the_service()
        {
            var settings = app.Get<Settings>();
            var seen = AndroidHost.Notifications.Count;
            try
            {
                // Signed in, the service runs in the background until Wi-Fi goes.
                await SignInAsync();
                await AndroidHost.StopAsync(app.Activity);
                await Eventually(ServiceRuns, "the foreground service");
                // Losing Wi-Fi must stop the service and post an Issue notification; Wi-Fi is
                // restored and the activity resumed before signing out.
                AndroidHost.WifiConnected = false;
                await Eventually(() => !ServiceRuns() && AndroidHost.Notifications.Skip(seen).Any(n => n.Tag == "Issue" && n.Notification.Text == "Wi-Fi shut down"), "the Wi-Fi issue");
                AndroidHost.WifiConnected = true;
                await AndroidHost.ResumeAsync(app.Activity);
                await SignOutAsync();

                // Signed out, sleeping with Run In Background keeps the services and starts no foreground service.
                await AndroidHost.StopAsync(app.Activity);
                // Signed out, sleeping with Run In Background leaves every service running and
                // starts no foreground service.
                Assert.True(app.App.AllServicesRunning && !ServiceRuns());
                await AndroidHost.ResumeAsync(app.Activity);

                // With Run In Background off, sleeping stops every service and resuming starts
                // them all again.
                settings.RunInBackground = false;
                await AndroidHost.StopAsync(app.Activity);
                await Eventually(() => !app.App.AnyServicesRunning, "the services stopped");
                await AndroidHost.ResumeAsync(app.Activity);
                await Eventually(() => app.App.AllServicesRunning, "the services started again");
            }
            finally
            {
                // Run In Background is turned back on, the default the fixture's launch had.
                settings.RunInBackground = true;
                await SignOutAsync();
                await RecoverAsync();
            }
        }

        [Fact]
        public async Task Start_and_resume_ask_for_permissions_and_offer_Bluetooth_and_the_WiFi_settings()
        {
            var alerts = AndroidHost.Alerts.Count;
            try
            {
                // The start asked for the camera, then for Bluetooth on Android 12.
                Assert.Equal(new[] { "Camera", "Bluetooth" }, AndroidHost.Alerts.Take(2).Select(a => a.Title));
                // The launch granted the camera and both Bluetooth permissions; Assert.Subset
                // checks the expected set lies within the granted ones.
                Assert.Subset(AndroidHost.GrantedPermissions.ToHashSet(), new HashSet<string> { Manifest.Permission.Camera, Manifest.Permission.BluetoothScan, Manifest.Permission.BluetoothConnect });

                // Before Android 12, Bluetooth scans need the location.
                Android.OS.Build.VERSION.SdkInt = (Android.OS.BuildVersionCodes)30;
                // Bluetooth off and Wi-Fi lost before the restart make both prompts appear;
                // accepted, they turn Bluetooth on and open the Wi-Fi settings.
                BleSimulator.SetState(BluetoothState.Off);
                AndroidHost.WifiConnected = false;
                await RestartAsync();
                await Eventually(() => Answered("No Wi-Fi connection"), "the Wi-Fi question");
                Assert.Equal(new[] { "Location", "Bluetooth is turned off", "No Wi-Fi connection" }, AndroidHost.Alerts.Skip(alerts).Select(a => a.Title));
                Assert.Contains(Manifest.Permission.AccessFineLocation, AndroidHost.GrantedPermissions);
                Assert.Equal(BluetoothState.On, CrossBluetoothLE.Current.State);
                await Eventually(() => AndroidHost.StartedActivities.LastOrDefault()?.Action == "android.settings.WIFI_SETTINGS", "the Wi-Fi settings opened");

                // Cancel leaves Bluetooth off and opens nothing; permissions granted are not asked again.
                alerts = AndroidHost.Alerts.Count;
                var activities = AndroidHost.StartedActivities.Count;
                AndroidHost.AcceptAlerts = false;
                BleSimulator.SetState(BluetoothState.Off);
                await RestartAsync();
                await Eventually(() => Answered("No Wi-Fi connection"), "the Wi-Fi question");
                Assert.Equal(new[] { "Bluetooth is turned off", "No Wi-Fi connection" }, AndroidHost.Alerts.Skip(alerts).Select(a => a.Title));
                Assert.Equal((BluetoothState.Off, activities), (CrossBluetoothLE.Current.State, AndroidHost.StartedActivities.Count));
            }
            finally
            {
                // SDK level goes back to S, the level the launch ran with.
                Android.OS.Build.VERSION.SdkInt = Android.OS.BuildVersionCodes.S;
                await RecoverAsync();
            }
        }

        [Fact]
        public async Task Analytics_get_start_sign_in_and_out_a_toys_connection_and_time_and_each_script()
        {
            var web = app.Get<WebPlayerSource>();
            var seen = AndroidHost.AnalyticsEvents.Count;
            // Events raised before this test are skipped, each shown in its ToString form of name
            // and Bundle parameters.
            string[] Events() => AndroidHost.AnalyticsEvents.Skip(seen).Select(e => e.ToString()).ToArray();
            // Index 0 of the whole process's events is the launch's Start event.
            Assert.Equal("Start (no parameters)", AndroidHost.AnalyticsEvents[0].ToString());
            try
            {
                await SignInAsync();
                await SignOutAsync();
                var (keon, device) = await app.ConnectAsync<KiirooKeon>("KEON");
                await AppFixture.ReleaseAsync(keon, device);
                web.SetFunscript(Script("wave", 1000));
                web.SetFunscript(Funscript.Invalid("broken"));
                // Six events are expected: login, logout, the toy's Device event, its connection
                // time, and one event for each of the two scripts.
                await Eventually(() => Events().Length >= 6, "the events");

                Assert.Equal(new[] { "Login Bundle[{Username=Demo Player}]", "Logout Bundle[{Username=Demo Player}]", "Device Bundle[{Name=Kiiroo Keon}]" }, Events().Take(3));
                // The fourth event is a Device event whose ConnectionTimeInS is parsed with the
                // invariant culture and must lie between 0 and 60 seconds.
                var time = AndroidHost.AnalyticsEvents.Skip(seen).ElementAt(3);
                Assert.Equal("Device", time.Name);
                Assert.InRange(double.Parse(time.Parameters.GetString("ConnectionTimeInS"), CultureInfo.InvariantCulture), 0, 60);
                Assert.Equal(new[] { "SetFunscript Bundle[{ScriptName=wave}]", "InvalidFunscript Bundle[{ScriptName=broken}]" }, Events().Skip(4));
            }
            finally
            {
                web.Reset();
                await SignOutAsync();
            }
        }

        /// <summary>
        /// Stopping then resuming the activity makes the app run its resume checks again, as the
        /// permission and connectivity prompts show.
        /// </summary>
        private async Task RestartAsync()
        {
            await AndroidHost.StopAsync(app.Activity);
            await AndroidHost.ResumeAsync(app.Activity);
        }

        /// <summary>Alerts accepted, Wi-Fi and Bluetooth back and seen by the app on a resume.</summary>
        private async Task RecoverAsync()
        {
            // The chained assignment sets both flags true in one statement.
            AndroidHost.AcceptAlerts = AndroidHost.WifiConnected = true;
            BleSimulator.SetState(BluetoothState.On);
            await RestartAsync();
            // Waits until every service runs and the app's Hardware reports a good Status, which
            // tests read as Wi-Fi and Bluetooth both seen.
            await Eventually(() => app.App.AllServicesRunning && app.Get<GarreTra.System.Hardware>().Status, "Wi-Fi and Bluetooth seen");
        }

        private async Task SignInAsync()
        {
            app.Servers.MakePremium("demo");
            await app.Get<Session>().Login(Session.LoginType.First, "demo", "demo-pass");
        }

        private async Task SignOutAsync()
        {
            // Logout runs on the main thread and only when a session is open, so calling this
            // twice is harmless.
            if (app.Get<Session>().LoggedIn)
                await OnMain(() => app.Get<Session>().Logout());
            app.Servers.MakePremium("demo", false);
        }

        /// <summary>
        /// Taps the toy in the Devices list, waits for its settings page and builds each setting's
        /// card from the page's template, as the list would show it.
        /// </summary>
        private async Task<View[]> OpenToySettingsAsync(Toys.Base.BasicBluetoothToyBase toy)
        {
            // The Devices tab is shown first so that the tap lands on its list.
            await ShowAsync(app.Get<ToysPage>());
            await TapAsync(await RowAsync(toy));
            await Eventually(() => App.Current.MainPage is ToySettingsPage, "the toy's settings");
            var page = App.Current.MainPage;
            var settings = page.FindByName<CollectionView>("List");
            // The settings list must be bound to the toy's own Settings collection.
            Assert.Equal(toy.Settings, (IEnumerable<ISettingContainer>)settings.ItemsSource);
            return await OnMainResult(() => toy.Settings.Select(setting =>
            {
                // The template selector picks a card for each setting, and the card gets that
                // setting as its binding context, as the list would set it.
                var view = (View)((DataTemplateSelector)settings.ItemTemplate).SelectTemplate(setting, settings).CreateContent();
                view.BindingContext = setting;
                return view;
            }).ToArray());
        }

        /// <summary>The toy's row in the Devices list, made from the list's template as its renderer makes it.</summary>
        private Task<ToyViewCell> RowAsync(IToy toy) => OnMainResult(() =>
        {
            // A fresh cell from the list's template, bound to the toy, on the main thread where
            // views are made.
            var cell = (ToyViewCell)Find<ListView>(app.Get<ToysPage>(), _ => true).ItemTemplate.CreateContent();
            cell.BindingContext = toy;
            return cell;
        });

        private Task TapAsync(ToyViewCell row) =>
            OnMain(() => Find<ListView>(app.Get<ToysPage>(), _ => true).NotifyRowTapped(app.Get<ToysContainer>().Toys.IndexOf((IToy)row.BindingContext), row));

        private async Task CloseAsync()
        {
            // Submit closes the settings page; the wait for the main page makes the save complete
            // before the caller reads the preferences.
            await OnMain(() => App.Current.MainPage.FindByName<Button>("Submit").SendClicked());
            await Eventually(() => App.Current.MainPage == Main, "the main page back");
        }

        /// <summary>Shows the main page on this tab; returns the tab shown before.</summary>
        private async Task<Page> ShowAsync(Page tab)
        {
            // Main page and tab are set together in one main-thread step; the tab shown before is
            // returned for the caller's finally.
            var previous = Main.CurrentPage;
            await OnMain(() => (App.Current.MainPage, Main.CurrentPage) = (Main, tab));
            return previous;
        }

        private static Task<T> OnMainResult<T>(Func<T> func) => MainThread.InvokeOnMainThreadAsync(func);

        /// <summary>The first view under the element (its content and children) that matches.</summary>
        private static T Find<T>(Element root, Func<T, bool> match) where T : Element =>
            All<T>(root).First(match);
    }
}
