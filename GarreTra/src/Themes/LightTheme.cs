using Xamarin.Forms;

namespace GarreTra.Themes
{
    /// <summary>
    /// Colours of the light theme, under the same keys as DarkTheme.
    /// </summary>
    public sealed class LightTheme : ResourceDictionary
    {
        public LightTheme()
        {
            Add("BackgroundColor", Color.FromHex("#FFFFFF"));
            Add("EntryBackgroundColor", Color.FromHex("#F0F0F0"));
            Add("PrimaryColor", Color.FromHex("#E91E63"));
            Add("TextPrimaryColor", Color.FromHex("#DE000000"));
            Add("TextSecondaryColor", Color.FromHex("#99000000"));
            Add("TextOnPrimaryColor", Color.FromHex("#FFFFFF"));
            Add("DisabledColor", Color.FromHex("#61000000"));
        }
    }
}
