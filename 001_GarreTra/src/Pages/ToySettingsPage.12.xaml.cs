using GarreTra.ButtplugBridge;
using GarreTra.User;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToySettingsPage : ContentPage
    {
        public GenericToyAttributeSettings PresetSettings
        {
            get
            {
                // Cloning keeps preset edits from touching the current toy. The clone then has its
                // device id cleared and its ranges reset to intensity 0..100 and duration 0..0.
                var settings = (GenericToyAttributeSettings)BiHapticsBridge.CurrentToy.toy.CloneJson();
                settings.DeviceId = 0;
                settings.MinIntensity = 0;
                settings.MaxIntensity = 100;
                settings.MinDuration = 0;
                settings.MaxDuration = 0;
                return settings;
            }
            // Assignments are discarded; each read builds a fresh clone.
            set { }
        }

        public bool HasProximity { get => Proximity.ConnectedKnown; }

        public ToySettingsPage()
        {
            InitializeComponent();

            BiHapticsBridge.CurrentToyChange += BiHapticsBridge_CurrentToyChange;
            BindingContext = BiHapticsBridge.CurrentToy.toy;

            // Sliders are seeded from the current proximity settings, so their change handlers
            // write back the same values.
            FailProximity.Value = Proximity.FailRangeClose;
            HardFailProximity.Value = Proximity.FailRangeFar;
            DropProximity.Value = Proximity.MaxMissingDuration.TotalSeconds;

            // HasProximity is computed, so bindings only refresh when this notification is raised.
            Proximity.ConnectedKnownChange += (s, e) =>
            {
                OnPropertyChanged(nameof(HasProximity));
            };
        }

        /// <summary>
        /// Polls up to 10 times, 10 ms apart, because ToyGenericSettings may not be populated yet
        /// when the event fires. After about 100 ms with no settings, the binding context stays
        /// unchanged.
        /// </summary>
        private async void BiHapticsBridge_CurrentToyChange(object sender, EventArgs e)
        {
            for (int i = 0; i < 10; i++)
            {
                if (BiHapticsBridge.CurrentToy.ToyGenericSettings == null)
                {
                    await Task.Delay(10);
                    continue;
                }
                BindingContext = BiHapticsBridge.CurrentToy.ToyGenericSettings;
                break;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Only bridge-backed settings expose the HTTP listener group. ApiPort must hold
            // numeric text here, because double.Parse throws otherwise.
            if (BindingContext is ButtplugToyAttributeSettings httpSettings)
            {
                HttpListenerGroup.IsVisible = true;
                HttpListenerGroup.BindingContext = httpSettings;
                HttpListenerPort.Value = double.Parse(httpSettings.ApiPort);
            }

            if (BindingContext is GenericToyAttributeSettings gSettings)
            {
                MinDuration.X = gSettings.MinDuration;
                MaxDuration.X = gSettings.MaxDuration;

                MinIntensity.X = gSettings.MinIntensity;
                MaxIntensity.X = gSettings.MaxIntensity;

                var names = gSettings.Outputs.Select((s) => s.Key);
                OutputPlek.Variables = names.ToArray();

                OutputPlek.PropertyChanged += (s, e) =>
                {
                    if ((e.PropertyName != nameof(Plek.SelectedVariable)))
                        return;

                    var pl = BindingContext as GenericToyAttributeSettings;
                    var val = pl.Outputs[OutputPlek.SelectedVariable];
                    SetOutputSettings(val);

                    // Import controls are shown in place of editable fields when the write target
                    // matches the feed-check characteristic or service, or when the encoding is
                    // not Base64.
                    SetFeedsVisible(true,
                        val.BluetoothGattWrite.CharacteristicGUID == val.BluetoothGattWrite.CheckFeedCharacteristicGUID
                        || val.BluetoothGattWrite.ServiceGUID == val.BluetoothGattWrite.CheckFeedServiceGUID
                        || val.BluetoothGattWrite.Encoding != BluetoothGattWriteSetting.BluetoothParamEncoding.Base64
                        )
                        ;
                };
            }

            Proximity.Attach(ProximityButton, ProximityLabel);

            Proximity.ProximityEvent += (args) =>
            {
                OnPropertyChanged(nameof(HasProximity));
                (Proximity.state == ProximityWarner.ProxState.Hard_Failed ? HardFailRangeIndicator : SoftFailRangeIndicator).Color = Color.Red;
                (Proximity.state == ProximityWarner.ProxState.Hard_Failed ? HardFailRangeIndicator : SoftFailRangeIndicator).IsVisible = true;
                // This is a one-shot timer: it is due after 1 s, and a period of -1 disables
                // repeating. With the inner 1 s delay, the indicator stays red for about 2 s
                // before returning to orange.
                new System.Threading.Timer(async (s) =>
                {
                    await Task.Delay(1000);
                    (Proximity.state == ProximityWarner.ProxState.Hard_Failed ? HardFailRangeIndicator : SoftFailRangeIndicator).Color = Color.Orange;
                    // Outside the hard-failed state, the soft indicator is hidden again after the
                    // flash; a hard-fail indicator stays visible.
                    if (Proximity.state != ProximityWarner.ProxState.Hard_Failed)
                        SoftFailRangeIndicator.IsVisible = false;
                }, null, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(-1));
            };

            Proximity.ProximityStateChange += (s, e) =>
            {
                // A zero range disables that warning tier, so its indicator is hidden before the
                // current state's indicator is re-shown.
                if (Proximity.IsProxZero(Proximity.FailRangeClose))
                    SoftFailRangeIndicator.IsVisible = false;

                if (Proximity.IsProxZero(Proximity.FailRangeFar))
                    HardFailRangeIndicator.IsVisible = false;

                (Proximity.state == ProximityWarner.ProxState.Hard_Failed ? HardFailRangeIndicator : SoftFailRangeIndicator).Color = Color.Orange;
                (Proximity.state == ProximityWarner.ProxState.Hard_Failed ? HardFailRangeIndicator : SoftFailRangeIndicator).IsVisible = true;
            };
        }

        private async void Back_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("..");
        }

        private async void OnThemeClicked(object sender, EventArgs e)
        {
            await Shell.Current.Navigation.PushAsync(new ThemeManagerPage());

        }

        private async void Region_Tapped(object sender, EventArgs e)
        {
            if (!(e is TappedEventArgs ev))
                return;

            if (!(ev.Parameter is Thickness val))
                return;

            ViewExtensions.FadeTo(ClosePickerButtons, 1.0, 1000);
            RegionPicker.Root.IsVisible = true;
            // A negative vertical offset is clamped to 0 for the top margin. The bottom margin
            // still uses the unclamped value plus 5.
            var off = val.VerticalThickness;
            if (off < 0)
                off = 0;
            RegionPicker.Root.Margin = new Thickness(
                val.HorizontalThickness,
                off,
                0,
                CommandContainer.ActualHeight - val.VerticalThickness + 5
                );

            await RegionPicker.Root.FadeTo(1.0, 1000);
        }

        private void SetFeedsVisible(bool isVisible, bool useDefaults)
        {
            if (isVisible)
            {
                FeedGroup.IsEnabled = true;
                FeedGroup.IsVisible = true;
                FeedSettingsImportControl.IsVisible = useDefaults;
                FeedSettingsEditable.IsVisible = !useDefaults;
                RestSettingsImportControl.IsVisible = useDefaults;
                RestSettingsEditable.IsVisible = !useDefaults;
            }
            else
            {
                FeedGroup.IsEnabled = false;
                FeedGroup.IsVisible = false;
            }
        }

        private void SetOutputSettings(PropertySetting settings)
        {
            MinDuration.X = settings.MinDuration;
            MaxDuration.X = settings.MaxDuration;

            MinIntensity.X = settings.MinIntensity;
            MaxIntensity.X = settings.MaxIntensity;
        }

        private async void Animation_Clicked(object sender, EventArgs e)
        {
            if (!(sender is Button clickedButton))
                return;

            // Feeds are hidden first; selecting a variable raises SelectedVariable's change, whose
            // handler may show them again with the matching layout.
            SetFeedsVisible(false, true);
            OutputPlek.SelectedVariable = clickedButton.Text;

            const double stage1Height = 1;
            // Fade time scales with the share of the container the buttons occupy. With Height 100
            // and ActualHeight 400: 1 × 0.25 × 800 + 50 = 250 ms. The uint cast truncates
            // fractions.
            var delay = (uint)(stage1Height * (ClosePickerButtons.Height / CommandContainer.ActualHeight) * 800) + 50;

            ClosePickerButtons.FadeTo(0.0, delay);
            await RegionPicker.Root.FadeTo(0.0, delay);
            RegionPicker.Root.IsVisible = false;
        }

        private async void CloseCommandsMenu(object sender, EventArgs e)
        {
            // Same formula with a 0.9 factor, so the earlier example gives 0.9 × 0.25 × 800 + 50 =
            // 230 ms.
            const double stage1Height = 0.9;
            var delay = (uint)(stage1Height * (ClosePickerButtons.Height / CommandContainer.ActualHeight) * 800) + 50;

            ClosePickerButtons.FadeTo(0.0, delay);
            await RegionPicker.Root.FadeTo(0.0, delay);
            RegionPicker.Root.IsVisible = false;
        }

        #region Proximity Attach

        private void HardMax_ValueChanged(object sender, EventArgs e)
        {
            // Moving the far slider while the rest option is checked re-asserts hard-fail mode
            // before the range is stored.
            if (RestFailCheckbox.IsChecked)
            {
                Proximity.HardFailing = true;
                Proximity.PartialFailing = false;
            }

            if (!(sender is NumericSlider ns))
                return;

            Proximity.FailRangeFar = ns.Value;
        }

        private void SoftMax_ValueChanged(object sender, EventArgs e)
        {
            // Moving the close slider while the feed option is checked re-asserts partial-fail
            // mode before the range is stored.
            if (FeedFailCheckbox.IsChecked)
            {
                Proximity.PartialFailing = true;
                Proximity.HardFailing = false;
            }

            if (!(sender is NumericSlider ns))
                return;

            Proximity.FailRangeClose = ns.Value;
        }

        private void FeedFailCheckbox_OnCheckedChanged(object sender, EventArgs e)
        {
            if (!(sender is CheckboxOption cbo))
                return;

            // Only checking acts. It makes the two options mutually exclusive and hides the
            // far-range slider. Unchecking leaves the failing flags as they were.
            if (cbo.IsChecked)
            {
                Proximity.PartialFailing = true;
                Proximity.HardFailing = false;

                RestFailCheckbox.IsChecked = false;
                HardFailProximity.IsVisible = false;
                HardFailProximity.IsEnabled = false;
            }
        }

        private void RestFailCheckbox_OnCheckedChanged(object sender, EventArgs e)
        {
            if (!(sender is CheckboxOption cbo))
                return;

            // Checking the rest option clears the feed option and reveals the far-range slider,
            // which only applies in hard-fail mode.
            if (cbo.IsChecked)
            {
                Proximity.HardFailing = true;
                Proximity.PartialFailing = false;

                FeedFailCheckbox.IsChecked = false;
                HardFailProximity.IsVisible = true;
                HardFailProximity.IsEnabled = true;
            }
        }
        #endregion

        private void MinDuration_ValueChanged(object sender, EventArgs e)
        {
            // These handlers require the binding context to be GenericToyAttributeSettings and the
            // sender to be a RangeSlider; the slider's X is copied straight into the model.
            var pl = BindingContext as GenericToyAttributeSettings;
            pl.MinDuration = (sender as RangeSlider).X;
        }

        private void MaxDuration_ValueChanged(object sender, EventArgs e)
        {
            var pl = BindingContext as GenericToyAttributeSettings;
            pl.MaxDuration = (sender as RangeSlider).X;
        }

        private void MinIntensity_ValueChanged(object sender, EventArgs e)
        {
            var pl = BindingContext as GenericToyAttributeSettings;
            pl.MinIntensity = (sender as RangeSlider).X;
        }

        private void MaxIntensity_ValueChanged(object sender, EventArgs e)
        {
            var pl = BindingContext as GenericToyAttributeSettings;
            pl.MaxIntensity = (sender as RangeSlider).X;
        }

        private void DropProximity_ValueChanged(object sender, EventArgs e)
        {
            // The slider value is in seconds, and it is also the value loaded into the slider at
            // construction.
            Proximity.MaxMissingDuration = TimeSpan.FromSeconds(DropProximity.Value);
        }

        /// <summary>
        /// Value is a double, so a fractional value such as 8080.5 fails int.TryParse and is
        /// ignored, as is anything outside 0..65535. For a whole number like 8080, ToString gives
        /// "8080", which is stored as the port string.
        /// </summary>
        private void HttpListenerPort_ValueChanged(object sender, EventArgs e)
        {
            var ok = (int.TryParse(HttpListenerPort.Value.ToString(), out int val));

            if (!ok || val > 65535 || val < 0)
                return;

            var ts = (ToySettings)BiHapticsBridge.CurrentToy.toy;
            ts.ApiPort = HttpListenerPort.Value.ToString();
        }
    }
}
