using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Toys.Contracts;
using GarreTra.User;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using GarreTra.Toys.Platforms;

namespace GarreTra.Toys
{
    /// <summary>
    /// Owns the known toy list and the shared Bluetooth adapter, scans for devices, connects the
    /// first toy whose CanConnect accepts one, and refreshes connected toys in a loop.
    /// </summary>
    public sealed class ToysContainer : ContinuousTaskBase
    {
        /// <summary>
        /// Milliseconds, so one scan runs for at most 30 seconds unless cancelled first.
        /// </summary>
        private const int SCAN_DURATION = 30000;
        private readonly Settings settings;

        private CancellationTokenSource? scanCancellationTokenSource;
        private readonly object scanLock = new object();

        /// <summary>
        /// One process-wide adapter, so the timeout and scan mode set in the constructor apply to
        /// every user of it.
        /// </summary>
        private static IAdapter Adapter => CrossBluetoothLE.Current.Adapter;

        public ToysContainer(Settings settings) : base(nameof(ToysContainer))
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));

            // Order matters: UpdateToyWithDevice picks the first toy whose CanConnect accepts a
            // device, so an earlier entry wins when two could match.
            this.Toys = new ObservableCollection<IToy>
            {
                new LovenseCalor(),
                new LovenseEdge(),
                new LovenseGush(),
                new LovenseHush(),
                new LovenseMax2(),
                new LovenseNora(),

                new KiirooPowerBlow(),
                new KiirooKeon(),
                new KiirooLaunch(),
                new KiirooOnyx2Plus(),

                new KiirooSoloInteractive(),
                new VorzeCycloneSa(),
                new VorzePistonSa(),
            };

            Adapter.ScanTimeout = SCAN_DURATION;
            Adapter.ScanMode = ScanMode.LowLatency;
        }

        public ObservableCollection<IToy> Toys { get; }
        public bool IsAnyToyConnected => this.Toys.Any(x => x.State == DeviceState.Connected);


        private bool isScanning = false;
        public bool IsScanning
        {
            get => isScanning;
            private set => SetProperty(ref isScanning, value);
        }


        /// <summary>
        /// Runs once per loop pass, giving about a two second gap between refreshes; the delay
        /// throws on cancellation before any refresh starts.
        /// </summary>
        protected override async Task LoopImplementationAsync(CancellationToken token)
        {
            await Task.Delay(2000, token);
            await RefreshToysAsync();
        }

        private async Task RefreshToysAsync()
        {
            // Refresh all toys to pick up differences in battery and signal strength. The list is
            // copied first, because a toy that connects or drops is moved while a refresh awaits.
            IBluetoothToy[] toys;
            lock (this.Toys)
                toys = this.Toys.OfType<IBluetoothToy>().ToArray();
            foreach (var toy in toys)
            {
                // Refreshes run one after another, so a slow toy delays the rest of the pass.
                await toy.RefreshAsync();
            }
        }

        public override async Task StartAsync()
        {
            // Handlers are attached before the loop starts so no discovery event is missed once it
            // runs; StopAsync detaches exactly the same four.
            Adapter.DeviceDiscovered += DeviceDiscovered;
            Adapter.DeviceDisconnected += DeviceDisconnected;
            Adapter.DeviceConnected += DeviceConnected;
            Adapter.DeviceConnectionLost += DeviceConnectionLost;

            await base.StartAsync();
        }

        public override async Task StopAsync()
        {
            // The loop is stopped before scanning and the handlers, so no refresh runs against a
            // half torn-down container.
            await base.StopAsync();
            StopScanning();

            Adapter.DeviceDiscovered -= DeviceDiscovered;
            Adapter.DeviceDisconnected -= DeviceDisconnected;
            Adapter.DeviceConnected -= DeviceConnected;
            Adapter.DeviceConnectionLost -= DeviceConnectionLost;
        }

        public async Task MoveToysToBaseAsync()
        {
            IStrokingToy[] strokers;
            lock (this.Toys)
                strokers = this.Toys.OfType<IStrokingToy>().ToArray();
            foreach (var toy in strokers)
            {
                if (toy.State == DeviceState.Connected)
                {
                    await toy.GoToBaseAsync();
                }
            }
        }

        public void BeginScanning()
        {
            lock (scanLock)
            {
                // Only one scan at a time; a second call while scanning does nothing.
                if (IsScanning)
                    return;

                // Set here, not in ScanTask, so that a second call right after this one, such as
                // the lost and disconnected events of one toy, starts no second scan.
                IsScanning = true;
                scanCancellationTokenSource = new CancellationTokenSource();
            }

            // Fire and forget: the caller never awaits the scan.
            Task.Run(ScanTask);
        }

        public void StopScanning()
        {
            // The token source is only non-null while IsScanning is true; both change together
            // under the lock.
            lock (scanLock)
            {
                if (IsScanning)
                    scanCancellationTokenSource!.Cancel();
            }
        }

        private async Task ScanTask()
        {
            using (var scanCancellation = scanCancellationTokenSource!)
            {
                var token = scanCancellation.Token;
                try
                {
                    // Cancellation and scan failures are swallowed so a background scan never
                    // surfaces an exception; IsScanning is always cleared in finally.
                    await Adapter.StartScanningForDevicesAsync(null, null, false, token);
                }
                catch (TaskCanceledException)
                { }
                catch (Exception)
                { }
                finally
                {
                    // Cleared before disposal so UpdateToyWithDevice stops using the source and
                    // falls back to its own timeout.
                    lock (scanLock)
                    {
                        IsScanning = false;
                        scanCancellationTokenSource = null;
                    }
                }
            }
        }

        // Connect to compatibile devices.
        private async void DeviceDiscovered(object sender, DeviceEventArgs args)
        {
            var device = args.Device;
            // async void event handler: UpdateToyWithDevice catches everything, so no exception
            // escapes to the adapter.
            await UpdateToyWithDevice(device);
        }

        // Moves a newly connected device to the front of the list.
        private void DeviceConnected(object sender, DeviceEventArgs args)
        {
            lock (this.Toys)
            {
                // Casts every entry to IBluetoothToy, so the list must only hold Bluetooth toys or
                // this throws. The toy is the one that accepts the device, as on discovery: an
                // advertised name such as "LVS-Edge01" is not the toy's Name.
                var toy = this.Toys
                    .FirstOrDefault(toy => ((IBluetoothToy)toy).CanConnect(args.Device));
                if (toy != null)
                {
                    int oldIndex = this.Toys.IndexOf(toy);
                    if (oldIndex >= 0)
                        this.Toys.Move(oldIndex, 0);
                }
            }
        }

        // Re-scan for lost devices.
        private void DeviceConnectionLost(object sender, DeviceErrorEventArgs args)
        {
            BeginScanning();

            lock (this.Toys)
            {
                var toy = this.Toys.FirstOrDefault(toy =>
                    ((IBluetoothToy)toy).CanConnect(args.Device));
                if (toy != null)
                {
                    // Moves the lost toy to just behind the last toy with a signal reading; with 3
                    // toys reporting Rssi the target index is 2. A count of 0 gives -1 and the
                    // move is skipped.
                    int nextIndex = this.Toys
                            .Count(toy => ((IBluetoothToy)toy).Rssi != null) - 1;
                    int oldIndex = this.Toys.IndexOf(toy);
                    if (oldIndex >= 0 && nextIndex >= 0)
                        this.Toys.Move(oldIndex, nextIndex);
                }
            }
        }

        // Re-scan for lost devices too.
        private void DeviceDisconnected(object sender, DeviceEventArgs args)
        {
            BeginScanning();
        }

        private async Task UpdateToyWithDevice(IDevice device)
        {
            try
            {
                var matchingDevice = this.Toys.OfType<IBluetoothToy>().FirstOrDefault(x => x.CanConnect(device));
                if (matchingDevice != null)
                {
                    // During a scan the scan token bounds the connect, so stopping the scan also
                    // aborts it; otherwise a 10 second timeout applies.
                    if (scanCancellationTokenSource?.Token is { } token)
                    {
                        await matchingDevice.ConnectAsync(device, token);
                    }
                    else
                    {
                        var timeout = TimeSpan.FromSeconds(10.0);
                        using var cts = new CancellationTokenSource(timeout);
                        await matchingDevice.ConnectAsync(device, cts.Token);
                    }

                    // The greeting only runs after ConnectAsync completed; any failure in either
                    // step is swallowed.
                    if (settings.DoHelloStrokes)
                    {
                        await matchingDevice.SayHelloAsync();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scanning is stopped before toys are disposed so no discovery reconnects a toy being
        /// disposed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            StopScanning();

            foreach (var toy in this.Toys)
            {
                toy.Dispose();
            }
        }
    }
}
