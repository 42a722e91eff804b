/*
 * Login form that signs a session in from the entered username and password, with a Remember Me
 * option. One command backs both the Submit button and the password field's Completed event. It
 * runs only while both fields hold non-whitespace text. The page switches to a loading page and
 * logs in on a background task. It then goes to the main page whether the login succeeds or fails.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GarreTra.User;

namespace GarreTra.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginPage : ContentPage
	{
        public LoginPage(Session session)
        {
            InitializeComponent();

            var submit = new Command(() =>
            {
                // The entry values are read here on the UI thread, and the background task uses
                // only these copies.
                var username = Username.Text;
                var password = Password.Text;

                App.Current.NavigateToLoadingPage();

                Task.Run(async () =>
                {
                    try
                    {
                        await session.Login(Session.LoginType.First, username, password, RememberMe.IsChecked);
                        App.Current.NavigateToMainPage();
                    }
                    catch (Exception e)
                    {
                        // The catch runs on a thread-pool thread, so the alert is marshalled back
                        // to the main thread.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await App.Current.MainPage.DisplayAlert("Failed to authorize", e.Message, "Ok");
                            App.Current.NavigateToMainPage();
                        });
                    }
                });
            },
            () =>
            {
                return !string.IsNullOrWhiteSpace(Username.Text) && !string.IsNullOrWhiteSpace(Password.Text);
            });

            // ChangeCanExecute re-runs the predicate on every keystroke, so the Submit button's
            // enabled state follows both fields.
            Username.TextChanged += (s, e) => submit.ChangeCanExecute();
            Password.TextChanged += (s, e) => submit.ChangeCanExecute();
            Password.Completed += (s, e) =>
            {
                if (submit.CanExecute(null))
                    submit.Execute(null);
            };

            Submit.Command = submit;
        }

        protected override void OnAppearing()
        {
            // The fields are cleared and the password masked again whenever the page reappears.
            Username.Text = string.Empty;
            Password.Text = string.Empty;

            Password.IsPassword = true;
            base.OnAppearing();
        }

        void Username_Completed(object sender, EventArgs args)
        {
            Password.Focus();
        }

        void PasswordViewToggle_Tapped(object sender, EventArgs args)
		{
            Password.IsPassword = !Password.IsPassword;
        }
    }
}
