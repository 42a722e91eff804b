// Stand-in for Xamarin.Essentials.DeviceInfo and DevicePlatform: the app runs as on an Android phone
// (Platform is Android) whose model name is this machine's name.
using System;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Model => Environment.MachineName;

        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public readonly struct DevicePlatform
    {
        private readonly string name;

        private DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => name ?? string.Empty;
    }
}
