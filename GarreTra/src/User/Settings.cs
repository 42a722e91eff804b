/*
 * Holds the user's app settings as bindable properties backed by Xamarin.Essentials Preferences.
 * Most setters go through SetProperty with an action that stores the new value under the
 * property's name. Load reads the stored values back through those same setters, using the current
 * value as the fallback for a missing key. The class also listens to its own PropertyChanged,
 * applying the theme and the screen-on flag to the running app.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using GarreTra.Core;
using GarreTra.Themes;

namespace GarreTra.User
{
	public sealed class Settings : BindingsNotifierObject
    {
        public const string SessionIdKey = "auth_jwt";

        /// <summary>
        /// These initial values serve as first-launch defaults, because Load falls back to the
        /// current value whenever a key is missing.
        /// </summary>
        bool darkTheme = true, autoscanBleDevices = true, runInBackground = true, forcePropertyUpdate, keepScreenOn, handyEnabled = true, doHelloStrokes = true;
        string handyKey;
        int scriptDelay;
        double speed = 1;
        bool? showWebBrowser;
        bool? showPlayer;
        string _sessionId = null;

        public LowerUpperDoubleSetting ManualModeRange { get; set; }
            = new LowerUpperDoubleSetting("ManualModeRange", "ManualModeRange", string.Empty, 0, 1);

        public Settings() => PropertyChanged += OnPropertyChanged;

        public bool DarkTheme
        {
            get => darkTheme;
            // forcePropertyUpdate is passed as forceUpdate so that Load can push values through
            // SetProperty with the flag set.
            set => SetProperty(ref darkTheme, value, action: () => Preferences.Set(nameof(DarkTheme), value), forceUpdate: forcePropertyUpdate);
        }

        public bool RunInBackground
        {
            get => runInBackground;
            set => SetProperty(ref runInBackground, value, action: () => Preferences.Set(nameof(RunInBackground), value), forceUpdate: forcePropertyUpdate);
        }

        public bool KeepScreenOn
        {
            get => keepScreenOn;
            set => SetProperty(ref keepScreenOn, value, action: () => Preferences.Set(nameof(KeepScreenOn), value), forceUpdate: forcePropertyUpdate);
        }

        public bool AutoscanBleDevices
        {
            get => autoscanBleDevices;
            set => SetProperty(ref autoscanBleDevices, value, action: () => Preferences.Set(nameof(AutoscanBleDevices), value), forceUpdate: forcePropertyUpdate);
        }

        public bool DoHelloStrokes
        {
            get => doHelloStrokes;
            set => SetProperty(ref doHelloStrokes, value, action: () => Preferences.Set(nameof(DoHelloStrokes), value), forceUpdate: forcePropertyUpdate);
        }

        public int ScriptDelay
        {
            get => scriptDelay;
            set => SetProperty(ref scriptDelay, value, action: () => Preferences.Set(nameof(ScriptDelay), value), forceUpdate: forcePropertyUpdate);
        }

        public double Speed
        {
            get => speed;
            // ManualPlayer reads this as sweeps per second for the range and strokes per second.
            set => SetProperty(ref speed, value, action: () => Preferences.Set(nameof(Speed), value), forceUpdate: forcePropertyUpdate);
        }

        public string Url
        {
            // Read directly from Preferences on every get, returning null when unset; the setter
            // raises no change notification.
            get => Preferences.Get(nameof(Url), null);
            set => Preferences.Set(nameof(Url), value);
        }

        public string SessionId
        {
            // Kept in memory only: nothing here stores it in Preferences, and changing it raises
            // no notification.
            get => _sessionId;
            set => _sessionId = value;
        }

        public bool ShowWebBrowser
        {
            // When the backing field is null, the stored value (default true) is read and cached,
            // so later getters skip Preferences.
            get => showWebBrowser ?? (showWebBrowser = Preferences.Get(nameof(ShowWebBrowser), true)).Value;
            // This setter and ShowPlayer's pass no forceUpdate, and Load never sets either
            // property.
            set => SetProperty(ref showWebBrowser, value, action: () => Preferences.Set(nameof(ShowWebBrowser), value));
        }

        public bool ShowPlayer
        {
            // The same lazy read as ShowWebBrowser, but the default is false.
            get => showPlayer ?? (showPlayer = Preferences.Get(nameof(ShowPlayer), false)).Value;
            set => SetProperty(ref showPlayer, value, action: () => Preferences.Set(nameof(ShowPlayer), value));
        }

        public bool HandyEnabled
        {
            get => handyEnabled;
            set => SetProperty(ref handyEnabled, value, action: () => Preferences.Set(nameof(HandyEnabled), value), forceUpdate: forcePropertyUpdate);
        }

        public string HandyKey
        {
            get => handyKey;
            // Only the stored copy is trimmed; the value in memory keeps its whitespace until the
            // next Load reads it back.
            set => SetProperty(ref handyKey, value, action: () => Preferences.Set(nameof(HandyKey), value?.Trim()), forceUpdate: forcePropertyUpdate);
        }

        public void Load(bool forceReload = true)
        {
            // While this flag is set, every setter below passes forceUpdate true. It is cleared at
            // the end so that later edits take the normal path.
            forcePropertyUpdate = forceReload;

            // Each Get falls back to the current value; on first launch, for example, DarkTheme
            // stays true.
            DarkTheme = Preferences.Get(nameof(DarkTheme), DarkTheme);
            RunInBackground = Preferences.Get(nameof(RunInBackground), RunInBackground);
            KeepScreenOn = Preferences.Get(nameof(KeepScreenOn), KeepScreenOn);
            AutoscanBleDevices = Preferences.Get(nameof(AutoscanBleDevices), AutoscanBleDevices);
            DoHelloStrokes = Preferences.Get(nameof(DoHelloStrokes), DoHelloStrokes);
            ScriptDelay = Preferences.Get(nameof(ScriptDelay), ScriptDelay);
            HandyEnabled = Preferences.Get(nameof(HandyEnabled), HandyEnabled);
            HandyKey = Preferences.Get(nameof(HandyKey), HandyKey);
            Speed = Preferences.Get(nameof(Speed), Speed);

            // Manual range is not persisted; every load resets it to the full 0 to 1 span, on the
            // same object, which the Manual page's range slider is bound to.
            ManualModeRange.LowerValue = 0;
            ManualModeRange.UpperValue = 1;

            forcePropertyUpdate = false;
        }

        /// <summary>
        /// Restores defaults through the setters, so each one is stored. DarkTheme, Speed,
        /// ShowWebBrowser and ShowPlayer keep their current values.
        /// </summary>
        public void Reset()
        {
            RunInBackground = true;
            KeepScreenOn = false;
            AutoscanBleDevices = true;
            DoHelloStrokes = true;
            ScriptDelay = 0;
            HandyEnabled = false;
            HandyKey = null;
            ManualModeRange.LowerValue = 0;
            ManualModeRange.UpperValue = 1;
            // An empty string is stored, so the Url getter then returns empty rather than null.
            Url = string.Empty;
        }

        void OnPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(DarkTheme):
                    {
                        // Application.Current must exist here, so DarkTheme can only change after
                        // the app object has been created.
                        var application = Application.Current;
                        ResourceDictionary resource;
                        if (!DarkTheme)
                            resource = new LightTheme();
                        else
                            resource = new DarkTheme();

                        // Clearing first leaves a single theme dictionary merged, so the old
                        // theme's resources do not stay alongside the new one.
                        application.Resources.MergedDictionaries.Clear();
                        application.Resources.MergedDictionaries.Add(resource);

                        application.UserAppTheme = DarkTheme ? OSAppTheme.Dark : OSAppTheme.Light;
                        application.TriggerThemeChanged(new AppThemeChangedEventArgs(application.UserAppTheme));
                        break;
                    }
                case nameof(KeepScreenOn):
                    // Applied to the device display whenever the setting changes, including during
                    // Load.
                    DeviceDisplay.KeepScreenOn = KeepScreenOn;
                    break;
            }
        }
    }
}
