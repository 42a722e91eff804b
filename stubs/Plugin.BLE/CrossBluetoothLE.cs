// Stand-in for Plugin.BLE's CrossBluetoothLE: Current is the one simulated Bluetooth LE of this
// process, with one adapter whose peripherals are those of BleSimulator (from BLE_DEVICES and from
// tests). State is On unless BleSimulator.SetState says otherwise.
//  - Scanning raises DeviceDiscovered once per scan for each peripheral that advertises (present and
//    not connected, as a real toy stops advertising while connected), including peripherals added
//    during the scan, until ScanTimeout elapses or the token is cancelled; either way the call then
//    returns normally, as the real adapter does. A second scan while one runs returns at once.
//  - Connect sets Connecting, then after BleSimulator.ConnectDelay Connected, and raises
//    DeviceConnected; a cancelled connect throws TaskCanceledException and leaves Disconnected.
//  - Disconnect sets Disconnected and raises DeviceDisconnected; connection loss (BleSimulator)
//    sets Disconnected and raises DeviceConnectionLost.
//  - With State not On, scanning throws InvalidOperationException and connecting throws
//    DeviceConnectionException; turning Bluetooth off stops a scan and loses every connection.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        internal static readonly SimulatedBluetoothLE Instance = new SimulatedBluetoothLE();

        public static IBluetoothLE Current => Instance;
    }

    internal sealed class SimulatedBluetoothLE : IBluetoothLE
    {
        private readonly object gate = new object();
        private BluetoothState state = BluetoothState.On;

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        public BluetoothState State
        {
            get { lock (gate) return state; }
        }

        public bool IsOn => State == BluetoothState.On;

        IAdapter IBluetoothLE.Adapter => Adapter;
        internal SimulatedAdapter Adapter { get; } = new SimulatedAdapter();

        internal void SetState(BluetoothState newState)
        {
            BluetoothState oldState;
            lock (gate)
            {
                oldState = state;
                if (oldState == newState)
                    return;
                state = newState;
            }

            Console.WriteLine($"[BLE] Bluetooth {oldState} -> {newState}");
            SimulatedAdapter.Raise(StateChanged, this, new BluetoothStateChangedArgs(newState));
            if (newState != BluetoothState.On)
                Adapter.OnBluetoothOff();
        }
    }

    internal sealed class SimulatedAdapter : IAdapter
    {
        private readonly object gate = new object();
        private CancellationTokenSource scan;          // set while a scan runs
        private HashSet<SimulatedDevice> discovered;   // peripherals discovered by the running scan
        private Func<IDevice, bool> scanFilter;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public int ScanTimeout { get; set; } = 10000;

        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;

        // serviceUuids and allowDuplicatesKey are accepted and ignored: the simulated peripherals
        // advertise no service ids, and each is discovered once per scan.
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            if (!CrossBluetoothLE.Instance.IsOn)
                throw new InvalidOperationException($"Cannot scan: Bluetooth is {CrossBluetoothLE.Instance.State}.");

            CancellationTokenSource cts;
            lock (gate)
            {
                if (scan != null)
                    return;
                cts = scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                discovered = new HashSet<SimulatedDevice>();
                scanFilter = deviceFilter;
            }

            Console.WriteLine($"[BLE] scanning for {ScanTimeout} ms ({ScanMode})");
            try
            {
                // Results arrive off the caller's thread, as from a real scan callback.
                await Task.Run(() =>
                {
                    foreach (var device in BleSimulator.Peripherals)
                        Advertise(device);
                });
                await Task.Delay(ScanTimeout, cts.Token);
                Console.WriteLine("[BLE] scan timeout elapsed");
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Console.WriteLine("[BLE] scan cancelled");
            }
            finally
            {
                lock (gate)
                {
                    scan = null;
                    discovered = null;
                    scanFilter = null;
                }
                cts.Dispose();
            }
        }

        /// <summary>Raises DeviceDiscovered for the device if a scan runs and has not found it yet.</summary>
        internal void Advertise(SimulatedDevice device)
        {
            Func<IDevice, bool> filter;
            lock (gate)
            {
                if (scan == null || scan.IsCancellationRequested || !device.IsAdvertising || !discovered.Add(device))
                    return;
                filter = scanFilter;
            }

            if (filter != null && !filter(device))
                return;
            Console.WriteLine($"[BLE] discovered {device.Name} ({device.Id}), RSSI {device.Rssi}");
            Raise(DeviceDiscovered, this, new DeviceEventArgs { Device = device });
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default,
            CancellationToken cancellationToken = default)
        {
            var simulated = Own(device);
            cancellationToken.ThrowIfCancellationRequested();
            if (simulated.State == DeviceState.Connected)
                return;
            CheckCanConnect(simulated);

            simulated.SetState(DeviceState.Connecting);
            try
            {
                await Task.Delay(BleSimulator.ConnectDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                simulated.SetState(DeviceState.Disconnected);
                throw;
            }

            CheckCanConnect(simulated);
            if (simulated.TrySetState(DeviceState.Connecting, DeviceState.Connected))
            {
                Console.WriteLine($"[BLE] connected {simulated.Name}");
                Raise(DeviceConnected, this, new DeviceEventArgs { Device = simulated });
            }
            else if (simulated.State != DeviceState.Connected)
            {
                // Disconnected (or the connection lost) while connecting.
                throw new DeviceConnectionException("The connect was aborted.");
            }
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            var simulated = Own(device);
            if (simulated.State == DeviceState.Disconnected)
                return Task.CompletedTask;
            simulated.SetState(DeviceState.Disconnected);
            Console.WriteLine($"[BLE] disconnected {simulated.Name}");
            Raise(DeviceDisconnected, this, new DeviceEventArgs { Device = simulated });
            return Task.CompletedTask;
        }

        internal bool LoseConnection(SimulatedDevice device, string reason)
        {
            if (device.State == DeviceState.Disconnected)
                return false;
            device.SetState(DeviceState.Disconnected);
            Console.WriteLine($"[BLE] connection lost to {device.Name}: {reason}");
            Raise(DeviceConnectionLost, this, new DeviceErrorEventArgs { Device = device });
            return true;
        }

        internal void OnBluetoothOff()
        {
            lock (gate)
                scan?.Cancel();
            foreach (var device in BleSimulator.Peripherals)
                LoseConnection(device, "Bluetooth was turned off.");
        }

        private void CheckCanConnect(SimulatedDevice device)
        {
            var state = CrossBluetoothLE.Instance.State;
            if (state != BluetoothState.On)
            {
                device.SetState(DeviceState.Disconnected);
                throw new DeviceConnectionException($"Cannot connect: Bluetooth is {state}.");
            }

            if (!device.IsPresent)
            {
                device.SetState(DeviceState.Disconnected);
                throw new DeviceConnectionException("Cannot connect: the device is out of range.");
            }
        }

        private static SimulatedDevice Own(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            return device as SimulatedDevice
                ?? throw new ArgumentException("Not a device of this adapter.", nameof(device));
        }

        /// <summary>Raises an event; a handler's exception is printed instead of stopping the adapter.</summary>
        internal static void Raise<T>(EventHandler<T> handler, object sender, T args)
        {
            if (handler == null)
                return;
            foreach (EventHandler<T> single in handler.GetInvocationList())
            {
                try
                {
                    single(sender, args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[BLE] an event handler threw: {e}");
                }
            }
        }
    }
}
