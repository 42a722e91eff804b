/*
 * Builds the item template for integer range settings: name and description labels above a slider
 * bound to the item's range and value.
 */
using Xamarin.Forms;

using GarreTra;
using GarreTra.Controls;
using GarreTra.Toys;
using GarreTra.User;

using System.Linq;

namespace GarreTra.Pages
{
	public partial class ToySettingsPage : ContentPage
	{
		private static DataTemplate CreateRangeIntegerSettingTemplate()
		{
			return new DataTemplate(() =>
			{
				var nameLabel = new Label();
				nameLabel.SetBinding(Label.TextProperty, nameof(RangeIntegerSetting.Name));

				var descriptionLabel = new Label();
				descriptionLabel.SetBinding(Label.TextProperty, nameof(RangeIntegerSetting.Description));

				var valueSlider = new Slider();
				// Maximum is bound before Minimum: with the default 0–1 range, a Min of 5 bound
				// first would exceed Maximum and Xamarin.Forms would throw.
				valueSlider.SetBinding(Slider.MaximumProperty, nameof(RangeIntegerSetting.Max));
				valueSlider.SetBinding(Slider.MinimumProperty, nameof(RangeIntegerSetting.Min));
				// Bound after the range so the value isn't clamped to the defaults.
				valueSlider.SetBinding(Slider.ValueProperty, nameof(RangeIntegerSetting.Value));

				return new StackLayout
				{
					Children =
					{
						nameLabel,
						descriptionLabel,
						valueSlider
					}
				};
			});
		}
	}
}
