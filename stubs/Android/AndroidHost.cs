// Stand-in's own part of Android (not an Android API): the host that plays the part of the phone's
// system for the app. It launches an activity with an intent, delivers new intents, moves the activity
// through its lifecycle (pause, stop, resume, the back button) and starts and stops services, all on
// the main looper, which is the Essentials stand-in's MainThreadDispatcher thread. It keeps what the
// app asked of the system (notifications, started activities, Firebase events, alerts, running
// services, granted permissions) for tests to read, and holds the stand-in's settings: the answer
// given to alerts and whether Wi-Fi is connected. Everything it does is printed with "[Android]".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace Android
{
    public static class AndroidHost
    {
        private static readonly ManualResetEventSlim looperQuit = new ManualResetEventSlim();
        private static readonly List<Service> services = new List<Service>();
        private static readonly HashSet<string> granted = new HashSet<string>();
        private static readonly List<PostedNotification> notifications = new List<PostedNotification>();
        private static readonly List<Intent> startedActivities = new List<Intent>();
        private static readonly List<AnalyticsEvent> analyticsEvents = new List<AnalyticsEvent>();
        private static readonly List<AlertArguments> alerts = new List<AlertArguments>();
        private static volatile bool wifiConnected = true;

        /// <summary>The button alerts are answered with: accept (true, the default) or cancel (false).</summary>
        public static bool AcceptAlerts { get; set; } = true;

        /// <summary>
        /// Whether Wi-Fi is connected (true, the default); without it WifiManager reports address 0.
        /// A change raises Essentials' ConnectivityChanged on the main looper.
        /// </summary>
        public static bool WifiConnected
        {
            get => wifiConnected;
            set
            {
                if (wifiConnected == value)
                    return;
                wifiConnected = value;
                MainThreadDispatcher.Post(Connectivity.OnConnectivityChanged);
            }
        }

        /// <summary>Every notification posted, oldest first.</summary>
        public static IReadOnlyList<PostedNotification> Notifications => Snapshot(notifications);

        /// <summary>The intents of the activities the app started (e.g. the Wi-Fi settings), oldest first.</summary>
        public static IReadOnlyList<Intent> StartedActivities => Snapshot(startedActivities);

        /// <summary>The events logged to Firebase Analytics, oldest first.</summary>
        public static IReadOnlyList<AnalyticsEvent> AnalyticsEvents => Snapshot(analyticsEvents);

        /// <summary>The alerts shown (Forms' DisplayAlert), oldest first; each holds its answer in Result.</summary>
        public static IReadOnlyList<AlertArguments> Alerts => Snapshot(alerts);

        /// <summary>The services created and not yet destroyed.</summary>
        public static IReadOnlyList<Service> RunningServices => Snapshot(services);

        /// <summary>The Android permissions granted so far (all start denied).</summary>
        public static IReadOnlyList<string> GrantedPermissions
        {
            get { lock (granted) return granted.ToArray(); }
        }

        /// <summary>
        /// Creates the activity on the main looper with this intent and runs OnCreate, OnStart and OnResume;
        /// completes with the activity once OnResume has returned.
        /// </summary>
        public static Task<T> LaunchAsync<T>(Intent intent) where T : Activity, new() =>
            MainThreadDispatcher.InvokeAsync(() =>
            {
                Print($"launch {typeof(T).Name} with {intent}");
                var activity = new T { Intent = intent };
                activity.PerformCreate();
                activity.PerformStart();
                activity.PerformResume();
                return activity;
            });

        /// <summary>Delivers an intent to the running activity (OnNewIntent), as a link opened on the phone does.</summary>
        public static Task DeliverIntentAsync(Activity activity, Intent intent) =>
            MainThreadDispatcher.InvokeAsync(() => activity.PerformNewIntent(intent));

        /// <summary>Sends the activity to the background: OnPause if it is resumed, then OnStop.</summary>
        public static Task StopAsync(Activity activity) =>
            MainThreadDispatcher.InvokeAsync(() => MoveToBack(activity));

        /// <summary>Brings the activity back: OnStart after a stop, then OnResume.</summary>
        public static Task ResumeAsync(Activity activity) =>
            MainThreadDispatcher.InvokeAsync(() =>
            {
                if (activity.State == ActivityState.Stopped)
                    activity.PerformStart();
                if (activity.State != ActivityState.Resumed)
                    activity.PerformResume();
            });

        /// <summary>Presses the back button (OnBackPressed).</summary>
        public static Task BackPressedAsync(Activity activity) =>
            MainThreadDispatcher.InvokeAsync(() =>
            {
                Print($"back button on {activity.GetType().Name}");
                activity.OnBackPressed();
            });

        /// <summary>Blocks the calling thread while the main looper runs, until QuitMainLooper.</summary>
        public static void RunMainLooper()
        {
            Print("main looper running");
            looperQuit.Wait();
            Print("main looper stopped");
        }

        public static void QuitMainLooper() => looperQuit.Set();

        internal static void MoveToBack(Activity activity)
        {
            if (activity.State == ActivityState.Resumed)
                activity.PerformPause();
            if (activity.State == ActivityState.Paused)
                activity.PerformStop();
        }

        internal static bool IsGranted(string permission)
        {
            lock (granted)
                return granted.Contains(permission);
        }

        /// <summary>The user grants every permission asked for; the result reaches the activity on the looper.</summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            MainThreadDispatcher.Post(() =>
            {
                lock (granted)
                    granted.UnionWith(permissions);
                Print($"permissions {string.Join(", ", permissions)} granted");
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => Permission.Granted).ToArray());
            });
        }

        internal static void StartService(Intent intent, bool foreground)
        {
            var type = intent.ComponentType ?? throw new ArgumentException("Service Intent must be explicit: " + intent);
            Print($"start{(foreground ? "Foreground" : string.Empty)}Service {type.Name}");
            MainThreadDispatcher.Post(() =>
            {
                Service service;
                lock (services)
                    service = services.FirstOrDefault(s => s.GetType() == type);
                if (service == null)
                {
                    service = (Service)Activator.CreateInstance(type);
                    lock (services)
                        services.Add(service);
                    Print($"{type.Name} OnCreate");
                    service.OnCreate();
                }
                Print($"{type.Name} OnStartCommand");
                service.OnStartCommand(intent, 0, ++service.StartId);
            });
        }

        internal static bool StopService(Type type)
        {
            bool running;
            lock (services)
                running = services.Any(s => s.GetType() == type);
            Print($"stopService {type.Name}{(running ? string.Empty : " (not running)")}");
            MainThreadDispatcher.Post(() =>
            {
                Service service;
                lock (services)
                {
                    service = services.FirstOrDefault(s => s.GetType() == type);
                    services.Remove(service);
                }
                if (service == null)
                    return;
                Print($"{type.Name} OnDestroy");
                service.OnDestroy();
            });
            return running;
        }

        internal static void StartActivity(Intent intent)
        {
            lock (startedActivities)
                startedActivities.Add(intent);
            Print($"startActivity {intent}");
        }

        internal static void AddNotification(PostedNotification notification)
        {
            lock (notifications)
                notifications.Add(notification);
            Print($"notification {notification}");
        }

        internal static void AddAnalyticsEvent(AnalyticsEvent analyticsEvent)
        {
            lock (analyticsEvents)
                analyticsEvents.Add(analyticsEvent);
            Print($"Firebase event {analyticsEvent}");
        }

        /// <summary>Prints the alert and answers it on the looper, as a tap on one of its buttons would.</summary>
        internal static void AnswerAlert(AlertArguments alert)
        {
            lock (alerts)
                alerts.Add(alert);
            var accept = AcceptAlerts && alert.Accept != null;
            Print($"alert \"{alert.Title}\": {alert.Message} [{alert.Accept}] [{alert.Cancel}] -> {(accept ? alert.Accept : alert.Cancel)}");
            MainThreadDispatcher.Post(() => alert.SetResult(accept));
        }

        internal static void Print(string message) => Console.WriteLine("[Android] " + message);

        private static IReadOnlyList<T> Snapshot<T>(List<T> list)
        {
            lock (list)
                return list.ToArray();
        }
    }

    /// <summary>A notification as posted to the NotificationManager, with its tag (may be null) and id.</summary>
    public sealed class PostedNotification
    {
        internal PostedNotification(string tag, int id, Notification notification)
        {
            Tag = tag;
            Id = id;
            Notification = notification;
        }

        public string Tag { get; }
        public int Id { get; }
        public Notification Notification { get; }

        public override string ToString() => $"{Tag ?? "-"}/{Id}: {Notification}";
    }

    /// <summary>An event logged to Firebase Analytics; Parameters is null when logged without a bundle.</summary>
    public sealed class AnalyticsEvent
    {
        internal AnalyticsEvent(string name, OS.Bundle parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public string Name { get; }
        public OS.Bundle Parameters { get; }

        public override string ToString() => $"{Name} {Parameters?.ToString() ?? "(no parameters)"}";
    }
}
