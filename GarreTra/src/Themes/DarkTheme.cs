using Xamarin.Forms;

namespace GarreTra.Themes
{
    /// <summary>
    /// Colours of the dark theme, looked up by the pages through DynamicResource.
    /// </summary>
    public sealed class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            Add("BackgroundColor", Color.FromHex("#1E1E1E"));
            Add("EntryBackgroundColor", Color.FromHex("#2C2C2C"));
            Add("PrimaryColor", Color.FromHex("#E91E63"));
            Add("TextPrimaryColor", Color.FromHex("#FFFFFF"));
            Add("TextSecondaryColor", Color.FromHex("#B3FFFFFF"));
            Add("TextOnPrimaryColor", Color.FromHex("#FFFFFF"));
            Add("DisabledColor", Color.FromHex("#61FFFFFF"));
        }
    }
}
