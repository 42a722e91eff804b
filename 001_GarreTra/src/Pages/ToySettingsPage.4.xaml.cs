using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToySettingsPage : ContentPage
    {
    }
}
