/*
 * Builds the settings page in code: a scrolling stack holding an "App" frame, a "Handy" frame and
 * a footer with a version label and a Reset button. Each control binds to a property path on the
 * page's inherited binding context. Styles are looked up by key in the application's resources, so
 * those keys must exist before the page is constructed.
 */
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private Frame AppSettingsFrame;
        private Frame HandySettingsFrame;
        private Label VersionInfo;

        public SettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The three fields are assigned here, and Content is replaced by a new ScrollView on each
        /// call.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Settings";
            IconImageSource = new FontImageSource { Glyph = "\uF1C6", FontFamily = "Icons" };

            var root = new StackLayout { Spacing = 12d };

            root.Children.Add(new Label
            {
                Style = GetStyle("Title"),
                Text = "Settings",
                Margin = new Thickness(0d)
            });

            // App settings
            var appContent = new StackLayout();
            appContent.Children.Add(new Label { Style = GetStyle("Overline"), Text = "App" });

            var delaySection = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0d,
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            delaySection.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

            var delayRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            delayRow.Children.Add(new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                Style = GetStyle("Header"),
                Text = "Delay",
                VerticalTextAlignment = TextAlignment.Center
            });

            var delayValue = new Label
            {
                Margin = new Thickness(6d),
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = GetStyle("Header"),
                VerticalTextAlignment = TextAlignment.Center
            };
            delayValue.SetBinding(Label.TextProperty, new Binding("ScriptDelay", stringFormat: "{0:F0} ms"));
            delayRow.Children.Add(delayValue);

            var delayStepper = new Stepper
            {
                HorizontalOptions = LayoutOptions.Fill,
                Increment = 10d,
                Maximum = 500d,
                Minimum = -500d,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            delayStepper.SetBinding(Stepper.ValueProperty, new Binding("ScriptDelay"));
            delayRow.Children.Add(delayStepper);

            delaySection.Children.Add(delayRow);
            delaySection.Children.Add(new Label
            {
                Style = GetStyle("Caption"),
                Text = "Delays or advances the script by the specified amount"
            });
            appContent.Children.Add(delaySection);

            appContent.Children.Add(CreateSeparator());

            var darkThemeRow = new StackLayout
            {
                IsVisible = IsVisibleOn(false, false),
                Orientation = StackOrientation.Horizontal,
                Style = GetStyle("Element")
            };
            darkThemeRow.Children.Add(new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Style = GetStyle("Header"),
                Text = "Dark Theme"
            });
            var darkThemeSwitch = new Switch();
            darkThemeSwitch.SetBinding(Switch.IsToggledProperty, new Binding("DarkTheme"));
            darkThemeRow.Children.Add(darkThemeSwitch);
            appContent.Children.Add(darkThemeRow);

            var darkThemeSeparator = CreateSeparator();
            darkThemeSeparator.IsVisible = IsVisibleOn(false, false);
            appContent.Children.Add(darkThemeSeparator);

            var backgroundRow = CreateToggleRow("Run In Background", "Keep connection when app is not focused", "RunInBackground", true);
            backgroundRow.IsVisible = IsVisibleOn(true, false);
            appContent.Children.Add(backgroundRow);

            var backgroundSeparator = CreateSeparator();
            backgroundSeparator.IsVisible = IsVisibleOn(true, false);
            appContent.Children.Add(backgroundSeparator);

            appContent.Children.Add(CreateToggleRow("Scan devices at Start Up", "Scan interactive Bluetooth devices when application started", "AutoscanBleDevices", true));
            appContent.Children.Add(CreateSeparator());
            appContent.Children.Add(CreateToggleRow("Keep Screen On", "Keep screen active while app is in focus", "KeepScreenOn", true));
            appContent.Children.Add(CreateSeparator());
            appContent.Children.Add(CreateToggleRow("Send \"Hello Strokes\"", "Sends movement strokes to device when connected", "DoHelloStrokes", false));

            AppSettingsFrame = new Frame { StyleId = "AppSettingsFrame", Content = appContent };
            root.Children.Add(AppSettingsFrame);

            // Handy settings
            var handyContent = new StackLayout();
            handyContent.Children.Add(new Label { Style = GetStyle("Overline"), Text = "Handy" });
            handyContent.Children.Add(CreateToggleRow("Enable Handy", "Enable connection with Handy toy", "HandyEnabled", true));
            handyContent.Children.Add(CreateSeparator());

            var keyRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Style = GetStyle("Element")
            };
            var keyText = new StackLayout
            {
                Padding = new Thickness(0d, 0d, 16d, 0d),
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 190d
            };
            keyText.Children.Add(new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Style = GetStyle("Header"),
                Text = "Handy Key"
            });
            keyText.Children.Add(new Label
            {
                Style = GetStyle("Caption"),
                Text = "Key specific to your Handy"
            });
            keyRow.Children.Add(keyText);

            var keyEntry = new Entry
            {
                MaxLength = 32,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            keyEntry.SetBinding(Entry.TextProperty, new Binding("HandyKey"));
            keyEntry.SetDynamicResource(VisualElement.BackgroundColorProperty, "EntryBackgroundColor");
            keyRow.Children.Add(keyEntry);
            handyContent.Children.Add(keyRow);

            HandySettingsFrame = new Frame { StyleId = "HandySettingsFrame", Content = handyContent };
            root.Children.Add(HandySettingsFrame);

            // Footer
            var footer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0d, 0d, 0d, 20d)
            };

            VersionInfo = new Label
            {
                StyleId = "VersionInfo",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Style = GetStyle("Caption"),
                Text = "garretra",
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };
            footer.Children.Add(VersionInfo);

            var resetButton = new Button
            {
                HorizontalOptions = LayoutOptions.End,
                Style = GetStyle("Button.Small.Outlined"),
                Text = "Reset"
            };
            resetButton.Clicked += ResetButton_Clicked;
            footer.Children.Add(resetButton);

            root.Children.Add(footer);

            Content = new ScrollView { Content = root };
        }

        /// <summary>
        /// expandHeader only widens the header label; the switch always binds to path.
        /// </summary>
        private static StackLayout CreateToggleRow(string header, string caption, string path, bool expandHeader)
        {
            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Style = GetStyle("Element")
            };

            var text = new StackLayout
            {
                Padding = new Thickness(0d, 0d, 16d, 0d),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var headerLabel = new Label { Style = GetStyle("Header"), Text = header };
            if (expandHeader)
            {
                headerLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            }
            text.Children.Add(headerLabel);
            text.Children.Add(new Label { Style = GetStyle("Caption"), Text = caption });
            row.Children.Add(text);

            var toggle = new Switch();
            toggle.SetBinding(Switch.IsToggledProperty, new Binding(path));
            row.Children.Add(toggle);

            return row;
        }

        private static BoxView CreateSeparator()
        {
            return new BoxView { Style = GetStyle("Separator") };
        }

        private static Style GetStyle(string key)
        {
            // The cast expects a Style stored under this key.
            return (Style)Application.Current.Resources[key];
        }

        /// <summary>
        /// Platforms other than Android and iOS always return true, so IsVisibleOn(false, false)
        /// hides an element only on those two.
        /// </summary>
        private static bool IsVisibleOn(bool android, bool iOS)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    return android;
                case Device.iOS:
                    return iOS;
                default:
                    return true;
            }
        }
    }
}
