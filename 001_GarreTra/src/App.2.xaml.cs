using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using GarreTra.Api;
using GarreTra.Model.Contract;
using GarreTra.Model.JSON;
using GarreTra.Model.JSON.Versions;
using GarreTra.Services;
using GarreTra.Services.Neosensory;
using GarreTra.User;
using GarreTra.Utility;
using GarreTra.ViewModels;
using GarreTra.Views;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra
{
    public partial class App
    {
        public static readonly string UserAgentAdding =
            $"GarreTra/{"2.0.6"} ({DeviceInfo.Platform})";

        public static readonly string DeeplinkScheme = "garretra";
        public static readonly string DeeplinkSchemeWithUri = "garretra";

        private static readonly object LockObject = new object();

        private void NavigateToPage(Page page)
        {
            Device.InvokeOnMainThreadAsync(() => MainPage = page);
        }

        private void OpenDeeplinkWithUri(Uri uri)
        {
            var token = uri.Query.Replace("?token=", "");

            Task.Run(async () =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(token))
                    {
                        await session.Login(Session.LoginType.First, token);
                    }

                    GoToUri(uri.ToString());
                }
                catch (AuthenticationException authException)
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        if (await Current.MainPage.DisplayAlert(
                            "Authentication failed",
                            authException.Message,
                            "Ok",
                            "Cancel"))
                        {
                            GoToUri(uri.ToString());
                        }
                        else
                        {
                            Current.NavigateToMainPage();
                        }
                    });
                }
                catch (Exception exception)
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await Current.MainPage.DisplayAlert("OpenDeeplinkWithUri failed", exception.Message, "Ok");
                        Current.NavigateToMainPage();
                    });
                }
            });


            void GoToUri(string url)
            {
                settings.ShowWebBrowser = true;
                var fakeEnriched = string.Empty;

                var questionMarksIndex = uri.ToString().IndexOf('?');
                if (questionMarksIndex >= 0)
                {
                    fakeEnriched = uri.ToString().Substring(0, questionMarksIndex);
                }

                Current.NavigateToBrowser(fakeEnriched);
            }
        }
    }
}
