/*
 * Shows playback, connection latency and setup issues, binding each section to the app, the Unity
 * source, settings, session or time-sync client given to the constructor. While the page is
 * visible, it listens to source property changes, hardware state changes and three issue messages,
 * and a one-second timer adds the current sync delay to a rolling 32-point latency graph. Handlers
 * that may run off the UI thread post their work through MainThread. OnDisappearing removes every
 * subscription that OnAppearing adds and disposes the timer, so the two methods must be kept in
 * step.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Diagnostics;
using GarreTra.Player;
using GarreTra.User;
using GarreTra.System;
using GarreTra.Source;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerPage : ContentPage
    {
        private readonly UnityPlayerSource unitySource;
        private readonly TimeSyncClient timeSyncClient;
        private readonly Hardware hardware;
        private readonly Session session;

        /// <summary>
        /// Created in OnAppearing and disposed in OnDisappearing, so that Dispose call relies on
        /// OnAppearing having run first.
        /// </summary>
        private Timer graphBuilder;

        /// <summary>
        /// Throws ArgumentNullException for a null session, hardware, timeSyncClient or
        /// unitySource; settings is not checked and goes straight into a binding context.
        /// </summary>
        public PlayerPage(Session session, UnityPlayerSource unitySource, TimeSyncClient timeSyncClient, Settings settings, Hardware hardware)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
            this.timeSyncClient = timeSyncClient ?? throw new ArgumentNullException(nameof(timeSyncClient));
            this.unitySource = unitySource ?? throw new ArgumentNullException(nameof(unitySource));

            InitializeComponent();
            BindingContext = App.Current;
            PlaybackLayout.BindingContext = unitySource;
            PreferencesLayout.BindingContext = settings;
            SessionFrame.BindingContext = LogInMessage.BindingContext = session;
            ConnectionLayout.BindingContext = PlayerNotFoundMessage.BindingContext = timeSyncClient;
        }

        protected override void OnAppearing()
        {
            unitySource.PropertyChanged += UnitySourceOnPropertyChanged;
            hardware.StateChanged += HardwareStateChangeHandler;
            PlayerNotFoundMessage.PropertyChanged += UpdateIssuesList;
            NoInternetMessage.PropertyChanged += UpdateIssuesList;
            LogInMessage.PropertyChanged += UpdateIssuesList;

            // The timer fires at once (due time 0) and then every 1000 ms on a thread-pool thread,
            // so the graph update is posted to the main thread.
            graphBuilder = new Timer((_) => MainThread.BeginInvokeOnMainThread(UpdateLatencyGraph), null, 0, 1000);

            // Events report only later changes, so these calls bring the playback panel, the
            // offline message and the issues list up to date right away.
            OnFunscriptChanged();
            HardwareStateChangeHandler(hardware, hardware.Status);
            // Passing nulls is fine because UpdateIssuesList reads only the visibility of the
            // messages.
            UpdateIssuesList(null, null);
            base.OnAppearing();
        }

        private void UnitySourceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(UnityPlayerSource.Funscript))
            {
                OnFunscriptChanged();
            }
            else if (e.PropertyName == nameof(UnityPlayerSource.CurrentTime))
            {
                UpdatePlayerProgressBar();
            }
        }

        protected override void OnDisappearing()
        {
            unitySource.PropertyChanged -= UnitySourceOnPropertyChanged;
            hardware.StateChanged -= HardwareStateChangeHandler;
            PlayerNotFoundMessage.PropertyChanged -= UpdateIssuesList;
            NoInternetMessage.PropertyChanged -= UpdateIssuesList;
            LogInMessage.PropertyChanged -= UpdateIssuesList;

            graphBuilder.Dispose();

            base.OnDisappearing();
        }

        private void HardwareStateChangeHandler(object sender, Hardware.HardwareInfo args)
        {
            // Reads hardware.Status rather than the args it is given.
            NoInternetMessage.IsVisible = !hardware.Status.wifi;
        }

        private void UpdateLatencyGraph()
        {
            if (!timeSyncClient.IsConnected)
            {
                return;
            }

            AverageDelay delay = timeSyncClient.SyncDelay;
            double[] cache = new double[32];

            // A full 32-point graph is copied into cache; otherwise cache stays all zeros, so a
            // new graph starts flat.
            if (LatencyGraph.Points.Count == 32)
            {
                for (int i = 0; i < 32; ++i)
                {
                    cache[i] = LatencyGraph.Points[i].Y;
                }
            }

            LatencyGraph.Points.Clear();

            // Shifts every value one slot left and drops the oldest: the old Y at index 1 goes to
            // index 0, and so on up to index 30.
            for (int i = 0; i < 31; ++i)
            {
                LatencyGraph.Points.Add(new Point(i, cache[i + 1]));
            }

            // The newest sample goes at x = 31, negated, so a 40 ms delay is plotted as -40.
            LatencyGraph.Points.Add(new Point(31, -delay.Value.TotalMilliseconds));
        }

        private void OnFunscriptChanged()
        {
            Funscript script = unitySource.Funscript;
            // The script is read before the post, so the UI shows the value from the moment of the
            // change.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                PlaybackLayout.IsVisible = script is not null && !script.IsInvalid && session.LoggedIn;
                if (script is not null)
                {
                    FunscriptName.Text = script.Name;
                }
            });
        }

        private void UpdatePlayerProgressBar()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Funscript script = unitySource.Funscript;
                if (script is not null && !script.IsInvalid && script.Duration > TimeSpan.Zero)
                {
                    // TimeSpan.Divide returns the ratio as a double, so 30 s into a 120 s script
                    // gives 0.25; the positive-duration check keeps the divisor from being zero.
                    PlayerProgressBar.Progress = unitySource.CurrentTime.Divide(script.Duration);
                }
                else
                {
                    PlayerProgressBar.Progress = 0;
                }
            });
        }

        private void UpdateIssuesList(object sender, PropertyChangedEventArgs args)
        {
            // The three messages' PropertyChanged events feed this method, so the list hides once
            // every issue clears.
            IssuesList.IsVisible = PlayerNotFoundMessage.IsVisible || NoInternetMessage.IsVisible || LogInMessage.IsVisible;
        }

        private async void SignOutButton_Clicked(object sender, EventArgs e)
        {
            // DisplayAlert returns true only for "Disconnect"; logout goes through SessionFrame's
            // binding context, which the constructor set to the session.
            if (await DisplayAlert(
                "Are you sure you want to disconnect?",
                "All established connections will be closed when you disconnect.",
                "Disconnect",
                "Back"
            ))
            {
                ((Session)SessionFrame.BindingContext).Logout();
            }
        }

        private void SignInButton_Clicked(object sender, EventArgs args)
        {
            App.Current.NavigateToLoginPage();
        }

        private void Killer_Clicked(object sender, EventArgs args)
        {
            // Ends the app process at once, so OnDisappearing and other cleanup do not run.
            Process.GetCurrentProcess().Kill();
        }
    }
}
