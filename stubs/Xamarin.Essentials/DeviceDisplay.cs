// Stand-in for Xamarin.Essentials.DeviceDisplay: there is no screen, so setting KeepScreenOn keeps the
// value and prints what the phone's screen would do.
using System;

namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        private static volatile bool keepScreenOn;

        public static bool KeepScreenOn
        {
            get => keepScreenOn;
            set
            {
                keepScreenOn = value;
                Console.WriteLine(value
                    ? "[DeviceDisplay] the screen would stay on"
                    : "[DeviceDisplay] the screen would turn off when idle again");
            }
        }
    }
}
