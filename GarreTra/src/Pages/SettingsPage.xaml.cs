/*
 * Shows one shared Settings object on a page with two bound frames, displays the app version and
 * build, and resets the preferences to defaults after the user confirms.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GarreTra.User;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage(Settings settings) {

            InitializeComponent();
            // The page and both frames share one Settings instance, so edits in either frame and a
            // reset act on the same object.
            AppSettingsFrame.BindingContext = HandySettingsFrame.BindingContext = BindingContext = settings;

            VersionInfo.Text = "Version " + AppInfo.VersionString + " (build-" + AppInfo.BuildString + ")";

        }

        async void ResetButton_Clicked(object sender, EventArgs e) {

            bool answer = await DisplayAlert("Reset preferences?", "Preferences be set to default values", "Ok", "Cancel");
            // DisplayAlert returns true only for "Ok"; the cast relies on BindingContext still
            // being the Settings set in the constructor.
            if (answer) ((Settings)BindingContext).Reset();

        }

    }
}
