// Stand-in for Xamarin.Forms.Forms (the Android platform's Init): gives Forms its headless platform, the
// services of PlatformServices and a system resources provider, which Forms needs before an
// Application is made.
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }
    }
}
