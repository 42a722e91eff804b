/*
 * Base toy contract: names, BLE device state, an edging intensity setting, a greeting, stop,
 * change notifications and disposal.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using GarreTra.User;
using System;

namespace GarreTra.Toys.Contracts
{
    public interface IToy : INotifyPropertyChanged, IDisposable
    {
        string Name { get; }
        string DisplayName { get; }
        DeviceState State { get; }
        RangeDoubleSetting EdgingIntensity { get; }

        Task SayHelloAsync();
        Task StopAsync();
    }
}
