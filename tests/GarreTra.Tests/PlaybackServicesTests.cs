/*
 * Tests the playback services: the VR and web player sources that report time and script, the
 * source that picks between them, how the script player reacts when a toy's link drops, and how
 * the commands executer turns status flags into player and toy actions. The first two tests build
 * their own sources. The others take the shared app's services from AppFixture, connect simulated
 * toys through it, and release them in finally blocks so later tests in the collection find the
 * app as it was. Outcomes that arrive later are awaited with Eventually.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Commands;
using GarreTra.Player;
using GarreTra.Source;
using GarreTra.Toys;
using GarreTra.Toys.Platforms;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Xunit;
using static GarreTra.Tests.TestSupport;

namespace GarreTra.Tests
{
    /// <summary>
    /// The player sources and the commands executer.
    /// </summary>
    [Collection(AppCollection.Name)]
    public sealed class PlaybackServicesTests
    {
        private readonly AppFixture app;

        /// <summary>
        /// xUnit injects the one AppFixture shared by every class in AppCollection, so anything a
        /// test leaves running or set carries over to the next test.
        /// </summary>
        public PlaybackServicesTests(AppFixture app) => this.app = app;

        // Strokes between 20 and 80 every 250 ms for 20 s.
        private static Funscript Script(string name) => Funscript.Deserialize(name,
            "{\"actions\":[" + string.Join(",", Enumerable.Range(0, 80).Select(i => $"{{\"at\":{i * 250},\"pos\":{(i % 2 == 0 ? 20 : 80)}}}")) + "]}");

        [Fact]
        public void Unity_player_source_runs_on_from_the_last_progress_at_its_speed_plus_the_lag_until_reset()
        {
            var source = new UnityPlayerSource();
            var changed = new List<string>();
            source.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            // The lag is set before the progress so the first interpolation already includes it;
            // the asserted 11–11.2 s fits 10 s plus the 0.5 s lag run at speed 2.
            source.SetLagOffset(TimeSpan.FromMilliseconds(500));
            source.SetProgress(10, 2);
            var interpolated = source.CurrentTimeInterpolated;
            // After 200 ms at speed 2 the interpolated time should have moved about 0.4 s, which
            // is why the lower bound below is 0.38 s while CurrentTime stays at the reported 10 s.
            Thread.Sleep(200);

            Assert.Equal(TimeSpan.FromSeconds(10), source.CurrentTime);
            Assert.True(source.IsPlaying && source.IsInSync);
            Assert.Contains(nameof(UnityPlayerSource.CurrentTime), changed);
            Assert.InRange(interpolated, TimeSpan.FromSeconds(11), TimeSpan.FromSeconds(11.2));
            Assert.InRange(source.CurrentTimeInterpolated - interpolated, TimeSpan.FromSeconds(0.38), TimeSpan.FromSeconds(1));

            // A speed of 0 means paused: IsPlaying drops and the interpolation returns the
            // reported progress with no lag added.
            source.SetProgress(12, 0);
            Assert.False(source.IsPlaying);
            Assert.Equal(TimeSpan.FromSeconds(12), source.CurrentTimeInterpolated);

            // A script is loaded first so the assertions can show that Reset clears it along with
            // the time and the sync flag.
            source.SetFunscript(Script("vr"));
            source.Reset();
            Assert.Null(source.Funscript);
            Assert.Equal(TimeSpan.Zero, source.CurrentTime);
            Assert.False(source.IsInSync);
        }

        [Fact]
        public void Active_player_source_follows_the_source_with_a_script_that_played_last()
        {
            var unity = new UnityPlayerSource();
            var web = new WebPlayerSource();
            var active = new ActivePlayerSource(unity, web);
            // Both sources hold a script but neither has played yet, and the active source reports
            // the VR one.
            Funscript vr = Script("vr"), page = Script("page");
            unity.SetFunscript(vr);
            web.SetFunscript(page);
            Assert.Same(vr, active.Funscript);

            var changed = new List<string>();
            active.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // The web source gets a time and a start, so it becomes the last one that played and
            // the active source switches to its script, raising Funscript.
            web.UpdateTime("3.5");
            web.OnStart();
            Assert.Same(page, active.Funscript);
            Assert.True(active.IsPlaying);
            Assert.Equal(TimeSpan.FromSeconds(3.5), active.CurrentTime);
            Assert.Contains(nameof(ActivePlayerSource.Funscript), changed);

            // At speed 1 the VR source plays again and takes over. From then on, time updates from
            // the web source raise no change on the active source and leave its time at the VR
            // source's 1 s.
            unity.SetProgress(1, 1);
            Assert.Same(vr, active.Funscript);
            changed.Clear();
            web.UpdateTime("5");
            Assert.Empty(changed);
            Assert.Equal(TimeSpan.FromSeconds(1), active.CurrentTime);

            // Resetting the VR source drops its script, so the active source falls back to the web
            // source, which still has one.
            unity.Reset();
            Assert.Same(page, active.Funscript);
        }

        [Fact]
        public async Task Script_player_stops_the_connected_toys_when_the_script_goes_past_one_whose_link_dropped()
        {
            var web = app.Get<WebPlayerSource>();
            var (edge, edgeDevice) = await app.ConnectAsync<LovenseEdge>("LVS-Edge01");
            var (cyclone, cycloneDevice) = await app.ConnectAsync<VorzeCycloneSa>("CycSA");
            try
            {
                // Both toys are set moving first, so the stop that follows the script change has
                // something to stop.
                await edge.VibrateAsync(0.5);
                await cyclone.RotateAsync(0.5);
                // The Cyclone goes out of range: the toy learns it only when its stop fails.
                BleSimulator.RemovePeripheral(cycloneDevice);
                // Loading and then resetting the web script makes the script player stop every
                // connected toy. The wait passes only when the vibrating toy got its zero command
                // and the removed one was marked disconnected.
                web.SetFunscript(Script("page"));
                web.Reset();

                await Eventually(() => Encoding.ASCII.GetString(edgeDevice.Writes.Last().Data) == "Vibrate:0;" && cyclone.State == DeviceState.Disconnected,
                    "the Edge stopped and the Cyclone's loss seen");
            }
            finally
            {
                // The script is reset again in case the test failed before the reset, and both
                // toys are released for the next tests.
                web.Reset();
                await AppFixture.ReleaseAsync(edge, edgeDevice);
                await AppFixture.ReleaseAsync(cyclone, cycloneDevice);
            }
        }

        [Fact]
        public async Task Commands_executer_acts_on_each_changed_command_only()
        {
            var manual = app.Get<ManualPlayer>();
            var script = app.Get<FunscriptPlayer>();
            var executer = app.Get<CommandsExecuter>();
            var (keon, keonDevice) = await app.ConnectAsync<KiirooKeon>("KEON");
            try
            {
                // Return to base writes this packet to the stroker. Later tests look for the same
                // bytes as the sign that a return to base happened.
                await executer.ExecuteAsync(new CommandsStatus { ReturnToBase = true });
                Assert.Equal(new byte[] { 3, 0, 25, 0 }, keonDevice.Writes.Last().Data);

                // Manual mode stops the script player and starts the manual one. Edging is applied
                // to both players, not only to the one running.
                await executer.ExecuteAsync(new CommandsStatus { ManualMode = true, EdgingMode = true });
                Assert.True(manual.IsRunning && !script.IsRunning);
                Assert.True(manual.IsEdgingEnabled && script.IsEdgingEnabled);

                // With manual mode cleared, the executer switches back to the script player.
                await executer.ExecuteAsync(new CommandsStatus { EdgingMode = true });
                Assert.True(script.IsRunning && !manual.IsRunning);

                // ScriptPaused turning on stops the script player. Sending the same status again
                // is not a change, so the script player started by hand meanwhile keeps running.
                await executer.ExecuteAsync(new CommandsStatus { ScriptPaused = true, EdgingMode = true });
                Assert.False(script.IsRunning);
                await script.StartAsync();
                await executer.ExecuteAsync(new CommandsStatus { ScriptPaused = true, EdgingMode = true });
                Assert.True(script.IsRunning);

                // An empty status clears ScriptPaused, which restarts the stopped script player,
                // and clears edging on both players.
                await script.StopAsync();
                await executer.ExecuteAsync(new CommandsStatus());
                Assert.True(script.IsRunning);
                Assert.False(manual.IsEdgingEnabled || script.IsEdgingEnabled);
            }
            finally
            {
                // The script player is restarted whatever the outcome, since other tests expect it
                // running.
                await app.Get<PlaybackManager>().StartScriptPlayerAsync();
                await AppFixture.ReleaseAsync(keon, keonDevice);
            }
        }
    }
}
