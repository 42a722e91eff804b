/*
 * Builds the item template for a setting that holds a decimal number within a range. Each item's
 * binding context supplies Name, Description, Min, Max and Value. A slider edits Value two-way,
 * and a label beside it mirrors the slider's current position. A separator line follows each item.
 */
using System.ComponentModel;

using Xamarin.CommunityToolkit.Extensions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GarreTra.User;

namespace GarreTra.Pages {
	public partial class ToySettingsPage : ContentPage {

		private DataTemplate CreateRangeDoubleSettingTemplate() {
			return new DataTemplate(() => {
				var root = new StackLayout {
					HeightRequest = 140
				};

				var background = new StackLayout();
				background.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

				var content = new StackLayout {
					Margin = new Thickness(12, 6, 12, 12)
				};

				var nameLabel = new Label {
					MaxLines = 1,
					Style = FindStyle("Header")
				};
				nameLabel.SetBinding(Label.TextProperty, "Name");
				content.Children.Add(nameLabel);

				var descriptionLabel = new Label {
					MaxLines = 2,
					Style = FindStyle("Caption")
				};
				descriptionLabel.SetBinding(Label.TextProperty, "Description");
				content.Children.Add(descriptionLabel);

				var control = new StackLayout {
					Orientation = StackOrientation.Horizontal,
					Style = FindStyle("Control")
				};

				var slider = new Slider {
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				// Maximum is bound before Minimum because Slider rejects a Minimum above its
				// current Maximum. For example, with Min 5 and Max 10, applying Min first against
				// the default Maximum of 1 would fail.
				slider.SetBinding(Slider.MaximumProperty, new Binding("Max") { FallbackValue = double.MaxValue });
				slider.SetBinding(Slider.MinimumProperty, new Binding("Min") { FallbackValue = double.MinValue });
				// Value is bound after the range because Slider clamps Value into
				// Minimum..Maximum.
				slider.SetBinding(Slider.ValueProperty, "Value", BindingMode.TwoWay);
				control.Children.Add(slider);

				var valueLabel = new Label {
					BindingContext = slider,
					HorizontalOptions = LayoutOptions.End,
					HorizontalTextAlignment = TextAlignment.End,
					VerticalOptions = LayoutOptions.Center,
					VerticalTextAlignment = TextAlignment.Center,
					WidthRequest = 64
				};
				// The label binds to the slider rather than to the item, so it tracks dragging
				// live; 3.14159 shows as "3.14".
				valueLabel.SetBinding(Label.TextProperty, new Binding("Value", BindingMode.OneWay, stringFormat: "{0:0.00}", source: slider));
				control.Children.Add(valueLabel);

				content.Children.Add(control);
				background.Children.Add(content);
				root.Children.Add(background);

				var separator = new BoxView {
					Style = FindStyle("Separator")
				};
				root.Children.Add(separator);

				return root;
			});
		}

	}
}
