using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    public partial class ToySettingsPage : ContentPage
    {
    }
}
