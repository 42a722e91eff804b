// Stand-in's own part of Plugin.BLE (not in the real library): the simulated peripherals behind
// CrossBluetoothLE.Current.Adapter, and the calls a test makes to control them.
//  - Peripherals come from the environment variable BLE_DEVICES, advertised names separated by ';'
//    (e.g. BLE_DEVICES="KEON;LVS-Edge01"), read once when the simulator is first used, and from
//    BleSimulator.AddPeripheral.
//  - Every service and characteristic asked for by id exists: it is made on first request, and the
//    same id gives the same instance.
//  - Each successful write is kept (a copy), in order, on its device, and is
//    printed as "[BLE] <device name> <characteristic id> <- <hex bytes>". A write while the device is
//    not connected throws, as a failed GATT write does, and is not kept.
//  - Rssi reads the value set on the device (-60 until set).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE
{
    public static class BleSimulator
    {
        public const string DevicesVariable = "BLE_DEVICES";

        private static readonly List<SimulatedDevice> peripherals = new List<SimulatedDevice>();
        private static int nextAddress;

        static BleSimulator()
        {
            var entries = Environment.GetEnvironmentVariable(DevicesVariable) ?? string.Empty;
            foreach (var entry in entries.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = entry.Trim();
                if (name.Length > 0)
                    AddPeripheral(name);
            }
        }

        /// <summary>Time a connect spends in Connecting; 20 ms unless set.</summary>
        public static TimeSpan ConnectDelay { get; set; } = TimeSpan.FromMilliseconds(20);

        /// <summary>The peripherals in range, in the order added.</summary>
        public static IReadOnlyList<SimulatedDevice> Peripherals
        {
            get { lock (peripherals) return peripherals.ToArray(); }
        }

        /// <summary>
        /// Brings a peripheral with this advertised name into range (a running scan discovers it).
        /// serviceIds are the services it reports to GetServicesAsync besides those asked for by id.
        /// </summary>
        public static SimulatedDevice AddPeripheral(string name, params Guid[] serviceIds) => Add(name, true, serviceIds);

        /// <summary>A peripheral in range that does not advertise: no scan finds it, a direct connect reaches it.</summary>
        public static SimulatedDevice AddSilentPeripheral(string name, params Guid[] serviceIds) => Add(name, false, serviceIds);

        private static SimulatedDevice Add(string name, bool advertises, Guid[] serviceIds)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            var address = Interlocked.Increment(ref nextAddress);
            var device = new SimulatedDevice(new Guid($"00000000-0000-0000-0000-{address:x12}"), name, serviceIds ?? Array.Empty<Guid>());
            device.Advertises = advertises;
            lock (peripherals)
                peripherals.Add(device);
            Console.WriteLine($"[BLE] peripheral {name} ({device.Id}) in range");
            CrossBluetoothLE.Instance.Adapter.Advertise(device);
            return device;
        }

        /// <summary>Takes the peripheral out of range; if connected, its connection is lost.</summary>
        public static bool RemovePeripheral(IDevice device)
        {
            var simulated = device as SimulatedDevice;
            bool removed;
            lock (peripherals)
                removed = simulated != null && peripherals.Remove(simulated);
            if (!removed)
                return false;
            simulated.IsPresent = false;
            Console.WriteLine($"[BLE] peripheral {simulated.Name} out of range");
            CrossBluetoothLE.Instance.Adapter.LoseConnection(simulated, "The device went out of range.");
            return true;
        }

        /// <summary>Sets CrossBluetoothLE.Current.State, raising StateChanged when it changes.</summary>
        public static void SetState(BluetoothState state) => CrossBluetoothLE.Instance.SetState(state);

        /// <summary>
        /// The link to a connected or connecting device drops: it becomes Disconnected and
        /// DeviceConnectionLost is raised. False when it was not connected.
        /// </summary>
        public static bool LoseConnection(IDevice device, string errorMessage = "The connection was lost.")
        {
            if (!(device is SimulatedDevice simulated))
                throw new ArgumentException("Not a simulated device.", nameof(device));
            return CrossBluetoothLE.Instance.Adapter.LoseConnection(simulated, errorMessage);
        }
    }

    public sealed class SimulatedDevice : IDevice
    {
        private readonly object gate = new object();
        private readonly List<SimulatedService> services = new List<SimulatedService>();
        private readonly List<(Guid Characteristic, byte[] Data)> writes = new List<(Guid, byte[])>();
        private DeviceState state = DeviceState.Disconnected;
        private volatile int rssi = -60;
        private volatile bool isPresent = true;

        internal SimulatedDevice(Guid id, string name, IEnumerable<Guid> serviceIds)
        {
            Id = id;
            Name = name;
            foreach (var serviceId in serviceIds)
                Service(serviceId);
        }

        public Guid Id { get; }

        public string Name { get; }

        /// <summary>The signal strength the device reports; settable by tests.</summary>
        public int Rssi
        {
            get => rssi;
            set => rssi = value;
        }

        public DeviceState State
        {
            get { lock (gate) return state; }
        }

        /// <summary>In range (not removed from the simulator).</summary>
        public bool IsPresent
        {
            get => isPresent;
            internal set => isPresent = value;
        }

        internal bool Advertises { get; set; } = true;

        internal bool IsAdvertising => Advertises && IsPresent && State == DeviceState.Disconnected;

        /// <summary>The services made so far (declared or asked for), in the order made.</summary>
        public IReadOnlyList<SimulatedService> Services
        {
            get { lock (gate) return services.ToArray(); }
        }

        /// <summary>Every kept write to any of its characteristics, oldest first.</summary>
        public IReadOnlyList<(Guid Characteristic, byte[] Data)> Writes
        {
            get { lock (gate) return writes.ToArray(); }
        }

        /// <summary>Forgets the kept writes of the device.</summary>
        public void ClearWrites()
        {
            lock (gate)
                writes.Clear();
        }

        /// <summary>The service with this id, made on first request.</summary>
        public SimulatedService Service(Guid id)
        {
            lock (gate)
            {
                var service = services.FirstOrDefault(s => s.Id == id);
                if (service == null)
                {
                    service = new SimulatedService(this, id);
                    services.Add(service);
                }
                return service;
            }
        }

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IReadOnlyList<IService>>(Services);
        }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IService>(Service(id));
        }

        /// <summary>A connected device reads its RSSI (true); otherwise the read fails (false).</summary>
        public Task<bool> UpdateRssiAsync() => Task.FromResult(State == DeviceState.Connected);

        /// <summary>Releases nothing: the simulated peripheral stays usable.</summary>
        public void Dispose()
        {
        }

        public override string ToString() => Name;

        internal void SetState(DeviceState newState)
        {
            lock (gate)
                state = newState;
        }

        internal bool TrySetState(DeviceState expected, DeviceState newState)
        {
            lock (gate)
            {
                if (state != expected)
                    return false;
                state = newState;
                return true;
            }
        }

        internal void RecordWrite(Guid characteristic, byte[] data)
        {
            lock (gate)
                writes.Add((characteristic, data));
        }
    }

    public sealed class SimulatedService : IService
    {
        private readonly List<SimulatedCharacteristic> characteristics = new List<SimulatedCharacteristic>();

        internal SimulatedService(SimulatedDevice device, Guid id)
        {
            Device = device;
            Id = id;
        }

        public Guid Id { get; }

        public SimulatedDevice Device { get; }

        /// <summary>The characteristic with this id, made on first request.</summary>
        public SimulatedCharacteristic Characteristic(Guid id)
        {
            lock (characteristics)
            {
                var characteristic = characteristics.FirstOrDefault(c => c.Id == id);
                if (characteristic == null)
                {
                    characteristic = new SimulatedCharacteristic(this, id);
                    characteristics.Add(characteristic);
                }
                return characteristic;
            }
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) => Task.FromResult<ICharacteristic>(Characteristic(id));

        /// <summary>Releases nothing: the service and its kept writes stay.</summary>
        public void Dispose()
        {
        }
    }

    public sealed class SimulatedCharacteristic : ICharacteristic
    {
        internal SimulatedCharacteristic(SimulatedService service, Guid id)
        {
            Service = service;
            Id = id;
        }

        public Guid Id { get; }

        public SimulatedService Service { get; }

        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            cancellationToken.ThrowIfCancellationRequested();

            var device = Service.Device;
            var hex = BitConverter.ToString(data).Replace('-', ' ');
            if (device.State != DeviceState.Connected)
            {
                Console.WriteLine($"[BLE] {device.Name} {Id} write failed, not connected: {hex}");
                throw new InvalidOperationException($"[{device.Name}] Gatt write characteristic FAILED: not connected.");
            }

            device.RecordWrite(Id, (byte[])data.Clone());
            Console.WriteLine($"[BLE] {device.Name} {Id} <- {hex}");
            return Task.FromResult(true);
        }
    }
}
