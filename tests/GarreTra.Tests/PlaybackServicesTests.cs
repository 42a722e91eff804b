using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Commands;
using GarreTra.Player;
using GarreTra.Source;
using GarreTra.Stubs.Servers;
using GarreTra.Toys;
using GarreTra.Toys.Contracts;
using GarreTra.Toys.Platforms;
using GarreTra.Toys.Platforms.Handy;
using GarreTra.User;
using Plugin.BLE;
using Xamarin.Essentials;
using Xunit;
using static GarreTra.Tests.TestSupport;

namespace GarreTra.Tests
{
    /// <summary>
    /// Step 3: the player sources, the script player, the commands executer and the Handy controller.
    /// </summary>
    [Collection(AppCollection.Name)]
    public sealed class PlaybackServicesTests
    {
        private readonly AppFixture app;

        public PlaybackServicesTests(AppFixture app) => this.app = app;

        // Strokes between 20 and 80 every 250 ms for 20 s.
        private static Funscript Script(string name) => Funscript.Deserialize(name,
            "{\"actions\":[" + string.Join(",", Enumerable.Range(0, 80).Select(i => $"{{\"at\":{i * 250},\"pos\":{(i % 2 == 0 ? 20 : 80)}}}")) + "]}");

        [Fact]
        public void UnityPlayerSource_RunsOnFromTheLastProgressAtItsSpeedPlusTheLag_UntilReset()
        {
            var source = new UnityPlayerSource();
            var changed = new List<string>();
            source.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            source.SetLagOffset(TimeSpan.FromMilliseconds(500));
            source.SetProgress(10, 2);
            var interpolated = source.CurrentTimeInterpolated;
            Thread.Sleep(200);

            Assert.Equal(TimeSpan.FromSeconds(10), source.CurrentTime);
            Assert.True(source.IsPlaying && source.IsInSync);
            Assert.Contains(nameof(UnityPlayerSource.CurrentTime), changed);
            Assert.InRange(interpolated, TimeSpan.FromSeconds(11), TimeSpan.FromSeconds(11.2));
            Assert.InRange(source.CurrentTimeInterpolated - interpolated, TimeSpan.FromSeconds(0.38), TimeSpan.FromSeconds(1));

            source.SetProgress(12, 0);
            Assert.False(source.IsPlaying);
            Assert.Equal(TimeSpan.FromSeconds(12), source.CurrentTimeInterpolated);

            source.SetFunscript(Script("vr"));
            source.Reset();
            Assert.Null(source.Funscript);
            Assert.Equal(TimeSpan.Zero, source.CurrentTime);
            Assert.False(source.IsInSync);
        }

        [Fact]
        public void ActivePlayerSource_FollowsTheSourceWithAScriptThatPlayedLast()
        {
            var unity = new UnityPlayerSource();
            var web = new WebPlayerSource();
            var active = new ActivePlayerSource(unity, web);
            Funscript vr = Script("vr"), page = Script("page");
            unity.SetFunscript(vr);
            web.SetFunscript(page);
            Assert.Same(vr, active.Funscript);

            var changed = new List<string>();
            active.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            web.UpdateTime("3.5");
            web.OnStart();
            Assert.Same(page, active.Funscript);
            Assert.True(active.IsPlaying);
            Assert.Equal(TimeSpan.FromSeconds(3.5), active.CurrentTime);
            Assert.Contains(nameof(ActivePlayerSource.Funscript), changed);

            unity.SetProgress(1, 1);
            Assert.Same(vr, active.Funscript);
            changed.Clear();
            web.UpdateTime("5");
            Assert.Empty(changed);
            Assert.Equal(TimeSpan.FromSeconds(1), active.CurrentTime);

            unity.Reset();
            Assert.Same(page, active.Funscript);
        }

        [Fact]
        public async Task FunscriptPlayer_StrokesAConnectedToyAlongThePlayingScript_AndStopsTheToysOnPause()
        {
            var web = app.Get<WebPlayerSource>();
            var (keon, keonDevice) = await app.ConnectAsync<KiirooKeon>("KEON");
            var (edge, edgeDevice) = await app.ConnectAsync<LovenseEdge>("LVS-Edge01");
            try
            {
                Assert.True(app.Get<FunscriptPlayer>().IsRunning);
                web.SetFunscript(Script("page"));
                web.OnStart();
                // The page reports its time about ten times a second.
                var clock = Stopwatch.StartNew();
                while (keonDevice.Writes.Count < 3 && clock.ElapsedMilliseconds < 5000)
                {
                    web.UpdateTime(clock.Elapsed.TotalSeconds.ToString(CultureInfo.InvariantCulture));
                    await Task.Delay(100);
                }

                // KEON commands are 03 00 speed position: the strokes go to the script's positions.
                Assert.Equal(new byte[] { 20, 80 }, keonDevice.Writes.Select(w => w.Data[3]).Distinct().OrderBy(p => p));
                Assert.Contains(edgeDevice.Writes, w => Encoding.ASCII.GetString(w.Data) is var text && text.StartsWith("Vibrate:") && text != "Vibrate:0;");

                web.OnStop();
                await Eventually(() => Encoding.ASCII.GetString(edgeDevice.Writes.Last().Data) == "Vibrate:0;", "the vibrator stopped");
            }
            finally
            {
                web.Reset();
                await AppFixture.ReleaseAsync(keon, keonDevice);
                await AppFixture.ReleaseAsync(edge, edgeDevice);
            }
        }

        [Fact]
        public async Task CommandsExecuter_ActsOnEachChangedCommandOnly()
        {
            var manual = app.Get<ManualPlayer>();
            var script = app.Get<FunscriptPlayer>();
            var executer = app.Get<CommandsExecuter>();
            var (keon, keonDevice) = await app.ConnectAsync<KiirooKeon>("KEON");
            try
            {
                await executer.ExecuteAsync(new CommandsStatus { ReturnToBase = true });
                Assert.Equal(new byte[] { 3, 0, 25, 0 }, keonDevice.Writes.Last().Data);

                await executer.ExecuteAsync(new CommandsStatus { ManualMode = true, EdgingMode = true });
                Assert.True(manual.IsRunning && !script.IsRunning);
                Assert.True(manual.IsEdgingEnabled && script.IsEdgingEnabled);

                await executer.ExecuteAsync(new CommandsStatus { EdgingMode = true });
                Assert.True(script.IsRunning && !manual.IsRunning);

                await executer.ExecuteAsync(new CommandsStatus { ScriptPaused = true, EdgingMode = true });
                Assert.False(script.IsRunning);
                await script.StartAsync();
                await executer.ExecuteAsync(new CommandsStatus { ScriptPaused = true, EdgingMode = true });
                Assert.True(script.IsRunning);

                await script.StopAsync();
                await executer.ExecuteAsync(new CommandsStatus());
                Assert.True(script.IsRunning);
                Assert.False(manual.IsEdgingEnabled || script.IsEdgingEnabled);
            }
            finally
            {
                await app.Get<PlaybackManager>().StartScriptPlayerAsync();
                await AppFixture.ReleaseAsync(keon, keonDevice);
            }
        }

        [Fact]
        public async Task HandyDeviceController_TellsAKeyTheCloudDoesNotKnowAsNotConnected()
        {
            var settings = app.Get<Settings>();
            var handy = app.Get<HandyDeviceController>();
            var told = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<string> onState = (_, message) =>
            {
                if (message.Contains("not connected"))
                    told.TrySetResult(message);
            };
            handy.StateUpdate += onState;
            try
            {
                settings.HandyEnabled = true;
                settings.HandyKey = "no-such-key";

                Assert.Contains("Device is not connected", await told.Task.WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.Equal(HandyState.Disconnected, handy.State);
            }
            finally
            {
                handy.StateUpdate -= onState;
                settings.HandyKey = null;
            }
        }
    }
}
