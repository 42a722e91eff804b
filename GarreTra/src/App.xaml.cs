/*
 * Builds the app's object graph, manages page navigation, and drives a group of background
 * services through the app lifecycle. The constructor registers platform services and app types as
 * singletons and resolves six start/stop tasks into one array. OnStart and OnResume reload
 * settings, restore the session, check hardware requirements and then start those tasks, while
 * OnSleep either keeps them running in background mode or stops them. Incoming app links either
 * reopen a rewritten https address in the web page or log in with a token taken from the link.
 * Page changes are always applied on the main thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GarreTra.Commands;
using GarreTra.Core;
using GarreTra.Pages;
using GarreTra.Playback;
using GarreTra.Player;
using GarreTra.Source;
using GarreTra.System;
using GarreTra.Toys;
using GarreTra.Toys.Platforms.Handy;
using GarreTra.User;

#pragma warning disable CA1416
namespace GarreTra
{
    public partial class App : Xamarin.Forms.Application
    {
        public const string VERSION = "2.0.6";
        public const bool OCULUS = false;

        /// <summary>
        /// The background services that are started and stopped as one group. The array is filled
        /// once in the constructor and always holds six entries.
        /// </summary>
        private readonly IStartStopTask[] continuousTasks;
        private readonly IPlaybackService playbackService;
        private readonly AppSystemRequirements requirements;
        private readonly Settings settings;
        private readonly Hardware hardware;
        private readonly Session session;
        private readonly ToysContainer toysContainer;

        private readonly LoadingPage loadingPage;
        private readonly LoginPage loginPage;
        private readonly MainPage mainPage;
        private readonly PlayerPage playerPage;
        private readonly WebPage webPage;

        public static App Current => (App)Application.Current;
        public ServiceProvider Services { get; }
        public string Url => webPage.Url;

        /// <summary>
        /// Hides the base property so that writes from any thread are safe to make: on the main
        /// thread the page is assigned at once, otherwise the assignment is queued to the main
        /// thread.
        /// </summary>
        public new Page MainPage
        {
            get { return base.MainPage; }

            set
            {
                if (MainThread.IsMainThread) {
                    base.MainPage = value;
                    return;
                }

                MainThread.BeginInvokeOnMainThread(() => base.MainPage = value);
            }
        }

        /// <summary>
        /// Start skips its work only when every task is running, and stop skips only when none are.
        /// In a mixed state, start calls StartAsync on every task, including those already running.
        /// </summary>
        public bool AnyServicesRunning => continuousTasks.Any(x => x.IsRunning);
        public bool AllServicesRunning => continuousTasks.All(x => x.IsRunning);
        public Settings Settings => settings;

        /// <summary>
        /// Platform services are fetched from DependencyService and registered as ready instances.
        /// The container constructs every other type itself, injecting dependencies. Because each
        /// registration is a singleton, every GetRequiredService call and every navigation reuses
        /// the same instance.
        /// </summary>
        public App()
        {
            this.InitializeComponent();

            this.Services = new ServiceCollection()
                .AddSingleton<IPlaybackService>(DependencyService.Get<IPlaybackService>())
                .AddSingleton<IDevice>(DependencyService.Get<IDevice>())
                .AddSingleton<IAnalyticsService>(DependencyService.Get<IAnalyticsService>())
                .AddSingleton<ICookieContainer>(DependencyService.Get<ICookieContainer>())
                .AddSingleton<Session>()
                .AddSingleton<Hardware>()
                .AddSingleton<Settings>()
                .AddSingleton<Telemetry>()
                .AddSingleton<ToysContainer>()
                .AddSingleton<TimeSyncClient>()
                .AddSingleton<ManualPlayer>()
                .AddSingleton<FunscriptPlayer>()
                .AddSingleton<PlaybackManager>()
                .AddSingleton<UnityPlayerSource>()
                .AddSingleton<WebPlayerSource>()
                .AddSingleton<ActivePlayerSource>()
                .AddSingleton<HandyDeviceController>()
                .AddSingleton<CommandsReceiverManager>()
                .AddSingleton<CommandsExecuter>()
                .AddSingleton<FunscriptReceiver>()
                .AddSingleton<AppSystemRequirements>()

                .AddSingleton<ToysPage>()
                .AddSingleton<MainPage>()
                .AddSingleton<LoginPage>()
                .AddSingleton<PlayerPage>()
                .AddSingleton<ManualPage>()
                .AddSingleton<LoadingPage>()
                .AddSingleton<SettingsPage>()
                .AddSingleton<WebPage>()
                .BuildServiceProvider();

            // toysContainer is assigned inside the initializer, so the field and the array share
            // one instance. Task.WhenAll runs the tasks concurrently, so array order does not fix
            // the order in which they finish starting.
            continuousTasks = new IStartStopTask[]
            {
                toysContainer       = Services.GetRequiredService<ToysContainer>(),
                Services.GetRequiredService<FunscriptReceiver>(),
                Services.GetRequiredService<FunscriptPlayer>(),
                Services.GetRequiredService<TimeSyncClient>(),
                Services.GetRequiredService<CommandsReceiverManager>(),
                Services.GetRequiredService<HandyDeviceController>()
            };

            playbackService = Services.GetRequiredService<IPlaybackService>();
            requirements    = Services.GetRequiredService<AppSystemRequirements>();
            settings        = Services.GetRequiredService<Settings>();
            hardware        = Services.GetRequiredService<Hardware>();
            session         = Services.GetRequiredService<Session>();
            loginPage       = Services.GetRequiredService<LoginPage>();
            loadingPage     = Services.GetRequiredService<LoadingPage>();
            mainPage        = Services.GetRequiredService<MainPage>();
            playerPage      = Services.GetRequiredService<PlayerPage>();
            webPage         = Services.GetRequiredService<WebPage>();

            // Goes through the overriding setter. The constructor usually runs on the main thread,
            // so the page is set immediately.
            MainPage = mainPage;

            var telemetry = Services.GetRequiredService<Telemetry>();
            telemetry.AppStarted();
        }

        /// <summary>
        /// Awaiting WhenAll waits for every StartAsync call to finish before any failure is
        /// rethrown.
        /// </summary>
        public async Task StartServicesAsync()
        {
            lock (LockObject) {
                if (AllServicesRunning) {
                    return;
                }
            }

            await Task.WhenAll(
                continuousTasks.Select(x => x.StartAsync())
            );
        }

        public async Task StopServicesAsync()
        {
            lock (LockObject) {
                if (!AnyServicesRunning) {
                    return;
                }
            }

            await Task.WhenAll(
                continuousTasks.Select(x => x.StopAsync())
            );
        }

        public void NavigateToMainPage()
        {
            Navigate(mainPage);
        }

        public void NavigateToLoginPage()
        {
            Navigate(loginPage);
        }

        public void NavigateToLoadingPage()
        {
            Navigate(loadingPage);
        }

        /// <summary>
        /// Always queues the change, even on the main thread, so the page switches only after the
        /// current call returns. When the queued action runs it is on the main thread, and the
        /// setter assigns directly.
        /// </summary>
        public void Navigate(Page page)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MainPage = page;
            });
        }

        public void NavigateToBrowser(string url)
        {
            NavigateToMainPage();
            // mainPage is the same singleton the queued navigation will show, so the URL can be
            // handed to it before the page swap has happened.
            mainPage.OpenBrowserWithUrl(url);
        }

        /// <summary>
        /// Only a cold start asks for a rating. A resume just restarts the services.
        /// </summary>
        protected override async void OnStart()
        {
            await ResumeServices();
            await DisplayRatingRequest();
        }

        protected override async void OnResume()
        {
            await ResumeServices();
        }

        /// <summary>
        /// The order matters. Settings are loaded before AutoscanBleDevices is read, and the
        /// session is restored before services start. The toy container is one of the started
        /// tasks, so BLE scanning begins only after it is running and only when no toy is
        /// connected.
        /// </summary>
        private async Task ResumeServices()
        {
            playbackService.SetContext(ExecutionContext.Main);
            settings.Load(true);
            await session.Restore();
            var hwInfo = await hardware.GetInfoAsync();
            await requirements.VerifyAsync(hwInfo);
            await StartServicesAsync();
            if (settings.AutoscanBleDevices && !toysContainer.IsAnyToyConnected) {
                toysContainer.BeginScanning();
            }
        }

        protected override async void OnSleep()
        {
            base.OnSleep();

            // With RunInBackground on, services keep running under the Background context.
            // Otherwise the context is cleared and every service is stopped.
            if (settings.RunInBackground) {
                playbackService.SetContext(ExecutionContext.Background);
            } else {
                playbackService.SetContext(ExecutionContext.None);
                await StopServicesAsync();
            }
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            if (uri.Scheme.ToLower().Equals(DeeplinkSchemeWithUri)) {
                var uriBuilder = new UriBuilder(uri)
                {
                    Scheme = Uri.UriSchemeHttps
                };

                // Without .ConfigureAwait(false) the screen can freeze. Please watch out for Deadlocks
                OpenDeeplinkWithUri(uriBuilder.Uri).ConfigureAwait(false);
            } else if (uri.Scheme.ToLower().Equals(DeeplinkScheme)) {
                // Without .ConfigureAwait(false) the screen can freeze. Please watch out for Deadlocks
                OpenDeeplink(uri.Host).ConfigureAwait(false);
            }

            base.OnAppLinkRequestReceived(uri);
        }

        #region Rating and update Request
        /// <summary>
        /// The first launch only records FirstLaunch and shows no prompt. On later launches, until
        /// Rate is stored, the prompt appears on UTC Fridays, at most once per day.
        /// </summary>
        private async Task DisplayRatingRequest()
        {
            // Thanks Apple for having your rating form in your AppStore
            // ReSharper disable once ConvertTernaryToNullCoalescing
            var storeName = Device.RuntimePlatform == Device.Android ? "Google Play" : "App Store";

            if (!Preferences.ContainsKey("FirstLaunch")) {
                Preferences.Set("FirstLaunch", 0);
            } else if (!Preferences.ContainsKey("Rate")) {
                var now = DateTime.UtcNow;

                // The per-day key is the current UTC date at midnight, formatted with the
                // invariant culture, so it does not change with the device language.
                if (now.DayOfWeek == DayOfWeek.Friday && !Preferences.ContainsKey(DateTime.UtcNow.Date.ToString(CultureInfo.InvariantCulture))) {
                    if (await MainPage.DisplayAlert(
                        $"Rate us on {storeName}",
                        $"Enjoying GarreTra? Please rate us in {storeName}",
                        "Rate",
                        "Close")
                    ) {
                        // Storing Rate stops all future prompts. Closing the dialog only blocks
                        // the rest of the day, because the date key below is set either way.
                        Preferences.Set("Rate", 0);
                        await Browser.OpenAsync(Device.RuntimePlatform == Device.Android ? "https://play.google.com/store/apps/details?id=YOUR_ANDROID_APP_ID" : "https://apps.apple.com/us/app/YOUR_IOS_APP_ID");
                    }

                    // Don´t ask again today
                    Preferences.Set(DateTime.UtcNow.Date.ToString(CultureInfo.InvariantCulture), true);
                }
            }
        }

        /// <summary>
        /// The build string is parsed as an integer, and int.Parse throws if it is not numeric. For
        /// example, build 40 with MinVersion 42 shows the expiry alert and then kills the process.
        /// Build 45 with MinVersion 42 and VersionCode 50 only shows an informational alert.
        /// </summary>
        private async void CheckForUpdates()
        {
            var info = await VersionInfo.GetLatestInfo();

            if (int.Parse(AppInfo.BuildString) < info.MinVersion) {
                await MainPage.DisplayAlert(
                    "Update available",
                    "This vesion of the app is expired.\nPlease update the app with BELDEMEX QuestSetup.",
                    "Quit"
                );

                Process.GetCurrentProcess().Kill();
            } else if (int.Parse(AppInfo.BuildString) < info.VersionCode) {
                await MainPage.DisplayAlert(
                    "Update available",
                    "You can install the new version with BELDEMEX QuestSetup.",
                    "Continue"
                );
            }
        }
        #endregion

        #region Deeplink handling
        public Task OpenDeeplinkWithUri(Uri uri)
        {
             // The token stays empty when the link has no query. When a query exists but has no
             // token parameter, NameValueCollection.Get returns null.
             var token = string.Empty;

            if (!string.IsNullOrEmpty(uri.Query)) {
                var queryParams = HttpUtility.ParseQueryString(uri.Query);
                token = queryParams.Get("token");
            }

            // The loading page is queued first, so it is shown while the web page prepares.
            Current.NavigateToLoadingPage();

            return MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The full incoming link is URL-encoded into the redirect path of one of two
                // portal addresses. ChangeUrlToDevelopment picks which one is used.
                var url = webPage.ChangeUrlToDevelopment
                    ? $"https://development.player-portal.example/#/captcha/?redirect=/app/player/{HttpUtility.UrlEncode(uri.ToString())}"
                    : $"https://player-portal.example/#/captcha/?redirect=/app/player/{HttpUtility.UrlEncode(uri.ToString())}";

                webPage.WebViewTokenHandling(url, token);
            });
        }

        public async Task OpenDeeplink(string token)
        {
            try {
                Current.NavigateToLoadingPage();

                // A successful login turns on ShowPlayer before the main page is shown.
                await session.Login(Session.LoginType.First, token, null);

                settings.ShowPlayer = true;
                Current.NavigateToMainPage();
            } catch (Exception ex) {
                // Any failure, including from navigation, shows the exception message on the main
                // thread and then returns to the main page so the loading page does not stay up.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Current.MainPage.DisplayAlert("Failed to connect", ex.Message, "Ok");
                    Current.NavigateToMainPage();
                });
            }
        }
        #endregion
    }
}
#pragma warning restore CA1416
