using GarreTra.User;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToySettingsPage : ContentPage
    {
        private DataTemplate CreateRangeDoubleSettingTemplate()
        {
            return new DataTemplate(() =>
            {
                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, nameof(RangeDoubleSetting.Name));

                var descriptionLabel = new Label();
                descriptionLabel.SetBinding(Label.TextProperty, nameof(RangeDoubleSetting.Description));

                var slider = new Slider();
                // Maximum is bound before Minimum because a Slider throws when Minimum would
                // exceed the current Maximum, which starts at 1, so a setting with Min above 1
                // would fail.
                slider.SetBinding(Slider.MaximumProperty, nameof(RangeDoubleSetting.Max));
                slider.SetBinding(Slider.MinimumProperty, nameof(RangeDoubleSetting.Min));
                // Value is bound last so the final range applies to it, and TwoWay writes slider
                // moves back to the setting.
                slider.SetBinding(Slider.ValueProperty, nameof(RangeDoubleSetting.Value), BindingMode.TwoWay);

                return new StackLayout
                {
                    Children =
                    {
                        nameLabel,
                        descriptionLabel,
                        slider
                    }
                };
            });
        }
    }
}
