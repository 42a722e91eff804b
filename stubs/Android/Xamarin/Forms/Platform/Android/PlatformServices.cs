// Stand-in for the Android platform services of Xamarin.Forms (Device.PlatformServices), headless: the
// main thread is the Essentials stand-in's dispatcher (the main looper), timers post their callback to
// it, named font sizes are Android's defaults in sp, the assemblies for DependencyService are those
// loaded in this process, and the platform is Android. Members GarreTra never reaches throw.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !MainThread.IsMainThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => MainThreadDispatcher.Post(action);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                case NamedSize.Default:
                case NamedSize.Header:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Title:
                    return 24;
                default:
                    throw new ArgumentOutOfRangeException(nameof(size));
            }
        }

        /// <summary>No platform colours: Forms keeps its default.</summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>Nothing is drawn, so views measure as empty.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        /// <summary>Runs the callback on the main looper after each interval, for as long as it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainThreadDispatcher.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker() => throw NotUsed();

        public string GetHash(string input) => throw NotUsed();

        public string GetMD5Hash(string input) => throw NotUsed();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw NotUsed();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw NotUsed();

        public void OpenUriAction(Uri uri) => throw NotUsed();

        public void QuitApplication() => throw NotUsed();

        private static Exception NotUsed() => new NotSupportedException("GarreTra does not use this on the Forms stand-in.");
    }

    /// <summary>The system resources of the headless platform: none.</summary>
    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
