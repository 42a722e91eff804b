using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Toys.Contracts;
using Plugin.BLE;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

// The Bluetooth stand-in and Preferences are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreTra.Tests
{
    internal static class TestSupport
    {
        /// <summary>Waits until the condition holds; fails the test after the timeout.</summary>
        public static async Task Eventually(Func<bool> condition, string what, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("Timed out waiting for " + what);
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Connects a toy of the test's own straight to a new peripheral that does not advertise, so
        /// that the app's toys never see it.
        /// </summary>
        public static async Task<(T Toy, SimulatedDevice Device)> ConnectAsync<T>(string name, params Guid[] services)
            where T : IBluetoothToy, new()
        {
            var device = BleSimulator.AddSilentPeripheral(name, services);
            var toy = new T();
            await toy.ConnectAsync(device, CancellationToken.None);
            return (toy, device);
        }

        public static async Task ReleaseAsync(IBluetoothToy toy, SimulatedDevice device)
        {
            BleSimulator.RemovePeripheral(device);
            await toy.DisconnectAsync();
        }

        /// <summary>Runs the action on the app's main thread, where views are changed.</summary>
        public static Task OnMain(Action action) => MainThread.InvokeOnMainThreadAsync(action);

        /// <summary>The element and every element under it (content and children) of that type.</summary>
        public static IEnumerable<T> All<T>(Element root) where T : Element
        {
            if (root is T found)
                yield return found;
            foreach (var child in ((IElementController)root).LogicalChildren)
                foreach (var element in All<T>(child))
                    yield return element;
        }

        public static string Hex(byte[] data) => string.Join(" ", data.Select(b => b.ToString("X2")));
    }
}
