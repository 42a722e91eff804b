/*
 * Builds the item template for a setting that holds a lower and an upper value within a minimum
 * and maximum. Each item stacks a themed panel, holding a name header, a short description and a
 * range slider bound to the item's values, above a separator line.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GarreTra.User;
using Xamarin.CommunityToolkit.UI.Views;
using System.ComponentModel;
using Xamarin.Essentials;

namespace GarreTra.Pages
{
  public partial class ToySettingsPage : ContentPage
  {
    private DataTemplate CreateLowerUpperDoubleSettingTemplate()
    {
      return new DataTemplate(() =>
      {
        // The fixed height keeps every item the same size, and the line limits on both labels keep
        // long text inside it.
        var root = new StackLayout
        {
          HeightRequest = 140d
        };

        var background = new StackLayout();
        // A dynamic resource re-applies the color whenever the "BackgroundColor" resource entry is
        // replaced, unlike a value read once.
        background.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

        var content = new StackLayout
        {
          Margin = new Thickness(12d, 6d, 12d, 12d)
        };

        var nameLabel = new Label
        {
          MaxLines = 1,
          Style = FindStyle("Header")
        };
        // Using nameof keeps the binding paths in step if the setting's properties are renamed.
        nameLabel.SetBinding(Label.TextProperty, nameof(LowerUpperDoubleSetting.Name));
        content.Children.Add(nameLabel);

        var descriptionLabel = new Label
        {
          MaxLines = 2,
          Style = FindStyle("Caption")
        };
        descriptionLabel.SetBinding(Label.TextProperty, nameof(LowerUpperDoubleSetting.Description));
        content.Children.Add(descriptionLabel);

        var rangeSlider = new RangeSlider();
        rangeSlider.SetBinding(RangeSlider.MinimumValueProperty, nameof(LowerUpperDoubleSetting.Min));
        rangeSlider.SetBinding(RangeSlider.MaximumValueProperty, nameof(LowerUpperDoubleSetting.Max));
        rangeSlider.SetBinding(RangeSlider.LowerValueProperty, nameof(LowerUpperDoubleSetting.LowerValue));
        rangeSlider.SetBinding(RangeSlider.UpperValueProperty, nameof(LowerUpperDoubleSetting.UpperValue));
        // A step of one millionth lets the thumbs move almost continuously within any range.
        rangeSlider.StepValue = 1e-06;
        content.Children.Add(rangeSlider);

        background.Children.Add(content);
        root.Children.Add(background);

        var separator = new BoxView
        {
          Style = FindStyle("Separator")
        };
        // The separator sits outside the padded background, so it spans the item's full width.
        root.Children.Add(separator);

        return root;
      });
    }
  }
}
