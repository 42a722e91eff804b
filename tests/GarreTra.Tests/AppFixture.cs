using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Android;
using Android.Content;
using GarreTra.AndroidOS;
using GarreTra.Stubs.Servers;
using GarreTra.Toys;
using GarreTra.Toys.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Xamarin.Essentials;
using Xunit;
using static GarreTra.Tests.TestSupport;

namespace GarreTra.Tests
{
    /// <summary>
    /// GarreTra launched once per test process, as Android launches it, with the servers stand-in
    /// behind the proxy setting. Its services bind fixed ports, so every test that needs the app, the
    /// ports or the Bluetooth stand-in shares this one and leaves it as it found it.
    /// </summary>
    public sealed class AppFixture : IAsyncLifetime
    {
        public StubServers Servers { get; private set; }

        public MainActivity Activity { get; private set; }

        public bool AutoscanBegan { get; private set; }

        public App App => App.Current;

        public T Get<T>() => App.Services.GetRequiredService<T>();

        public async Task InitializeAsync()
        {
            Servers = await StubServers.StartAsync();
            HttpClient.DefaultProxy = new WebProxy(Servers.ProxyUri);
            // A stored setting, as a user who turned the hello strokes off has it: toys connected by
            // tests stay quiet until a test turns it on.
            Preferences.Set("DoHelloStrokes", false);

            Activity = await AndroidHost.LaunchAsync<MainActivity>(new Intent(Intent.ActionMain));
            var container = Get<ToysContainer>();
            await Eventually(() => container.IsScanning, "the autoscan", 10000);
            AutoscanBegan = true;
            await Eventually(() => App.AllServicesRunning, "the app's services", 10000);
        }

        public async Task DisposeAsync()
        {
            await AndroidHost.StopAsync(Activity);
            await Servers.DisposeAsync();
        }

        /// <summary>
        /// Brings a peripheral into range and waits until the app's toy of that type is connected to
        /// it through a scan.
        /// </summary>
        public async Task<(T Toy, SimulatedDevice Device)> ConnectAsync<T>(string name, params Guid[] services)
            where T : IBluetoothToy
        {
            var toy = Get<ToysContainer>().Toys.OfType<T>().Single();
            var device = BleSimulator.AddPeripheral(name, services);
            Get<ToysContainer>().BeginScanning();
            await Eventually(() => toy.State == DeviceState.Connected && toy.DeviceId == device.Id, name + " connected");
            return (toy, device);
        }

        /// <summary>Takes the peripheral out of range and lets its toy see the loss.</summary>
        public static async Task ReleaseAsync(IBluetoothToy toy, SimulatedDevice device)
        {
            BleSimulator.RemovePeripheral(device);
            await toy.RefreshAsync();
        }
    }

    [CollectionDefinition(Name)]
    public sealed class AppCollection : ICollectionFixture<AppFixture>
    {
        public const string Name = "App";
    }
}
