/*
 * Builds, in code, the visual tree for one row that edits an integer range setting. The row shows
 * the setting's name and description, then a slider bound two-way to its value beside a label
 * echoing the rounded value, then a separator. Styles come from application resources.
 */
using System.Linq;
using GarreTra.User;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages {
	public partial class ToySettingsPage : ContentPage {
		private sealed partial class RangeSettingTemplate {
			internal object LoadDataTemplate() {
				var slider = new Slider {
					StyleId = "Slider",
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				// If Max or Min cannot be resolved, the fallbacks stretch the slider over the full
				// int range.
				slider.SetBinding(Slider.MaximumProperty, new Binding(nameof(RangeIntegerSetting.Max)) { FallbackValue = int.MaxValue });
				slider.SetBinding(Slider.MinimumProperty, new Binding(nameof(RangeIntegerSetting.Min)) { FallbackValue = int.MinValue });
				slider.SetBinding(Slider.ValueProperty, new Binding(nameof(RangeIntegerSetting.Value), BindingMode.TwoWay));

				var valueLabel = new Label {
					BindingContext = slider,
					HorizontalOptions = LayoutOptions.End,
					HorizontalTextAlignment = TextAlignment.End,
					VerticalOptions = LayoutOptions.Center,
					VerticalTextAlignment = TextAlignment.Center,
					WidthRequest = 64d
				};
				// The label binds to the slider, not the setting, so it follows the thumb while it
				// moves; "{0:0}" rounds the double, e.g. 3.6 shows as 4.
				valueLabel.SetBinding(Label.TextProperty, new Binding("Value", BindingMode.OneWay, stringFormat: "{0:0}", source: slider));

				var controlRow = new StackLayout {
					Orientation = StackOrientation.Horizontal,
					Style = FindStyle("Control")
				};
				controlRow.Children.Add(slider);
				controlRow.Children.Add(valueLabel);

				var nameLabel = new Label {
					MaxLines = 1,
					Style = FindStyle("Header")
				};
				nameLabel.SetBinding(Label.TextProperty, nameof(RangeIntegerSetting.Name));

				var descriptionLabel = new Label {
					MaxLines = 2,
					Style = FindStyle("Caption")
				};
				descriptionLabel.SetBinding(Label.TextProperty, nameof(RangeIntegerSetting.Description));

				var content = new StackLayout {
					Margin = new Thickness(12d, 6d, 12d, 12d)
				};
				content.Children.Add(nameLabel);
				content.Children.Add(descriptionLabel);
				content.Children.Add(controlRow);

				var background = new StackLayout();
				background.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
				background.Children.Add(content);

				var separator = new BoxView {
					Style = FindStyle("Separator")
				};

				var root = new StackLayout {
					HeightRequest = 140d
				};
				// Registering "Slider" in a name scope on the root lets code find the slider by
				// name within each row built from this template.
				var nameScope = new NameScope();
				NameScope.SetNameScope(root, nameScope);
				((INameScope)nameScope).RegisterName("Slider", slider);

				root.Children.Add(background);
				root.Children.Add(separator);
				return root;
			}

			private static Style FindStyle(string key) {
				// Returns null when the key is missing or not a Style, which leaves the element
				// unstyled.
				return Application.Current.Resources.TryGetValue(key, out var value) ? value as Style : null;
			}
		}
	}
}
