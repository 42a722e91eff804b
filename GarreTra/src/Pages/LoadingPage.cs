using Xamarin.Forms;

namespace GarreTra.Pages
{
    /// <summary>
    /// Shown while a sign-in or a deep link is under way.
    /// </summary>
    public sealed class LoadingPage : ContentPage
    {
        public LoadingPage()
        {
            Content = new ActivityIndicator
            {
                IsRunning = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
        }
    }
}
