/*
 * Builds the row template for toggle settings: each row shows a one-line name and a two-line
 * description, with a switch bound to the setting's value. Label and separator styles come from
 * FindResource, which checks page resources before application resources.
 */
using GarreTra.User;
using System.ComponentModel;
using System.Net.Http;
using GarreTra.Pages.Converters;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
	public partial class ToySettingsPage : ContentPage
	{
		private DataTemplate CreateToggleSettingTemplate()
		{
			// The factory runs once per row, so each row gets its own controls, and the bindings
			// resolve against that row's item.
			return new DataTemplate(() =>
			{
				var root = new StackLayout { HeightRequest = 74d };

				var background = new StackLayout();
				// A dynamic resource makes the colour follow later changes to the
				// "BackgroundColor" entry.
				background.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

				var row = new StackLayout
				{
					Margin = new Thickness(12d, 6d, 12d, 12d),
					Orientation = StackOrientation.Horizontal
				};

				// FillAndExpand gives the texts the remaining width, which pushes the switch to
				// the right edge.
				var texts = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand };

				var nameLabel = new Label
				{
					MaxLines = 1,
					Style = FindResource("Header") as Style
				};
				nameLabel.SetBinding(Label.TextProperty, nameof(ToggleSetting.Name));
				texts.Children.Add(nameLabel);

				var descriptionLabel = new Label
				{
					MaxLines = 2,
					Style = FindResource("Caption") as Style
				};
				descriptionLabel.SetBinding(Label.TextProperty, nameof(ToggleSetting.Description));
				texts.Children.Add(descriptionLabel);

				row.Children.Add(texts);

				var toggle = new Switch { VerticalOptions = LayoutOptions.Center };
				toggle.SetBinding(Switch.IsToggledProperty, nameof(ToggleSetting.Value));
				row.Children.Add(toggle);

				background.Children.Add(row);
				root.Children.Add(background);

				var separator = new BoxView { Style = FindResource("Separator") as Style };
				root.Children.Add(separator);

				return root;
			});
		}

		/// <summary>
		/// Returns null when neither dictionary has the key; the "as Style" casts then leave the
		/// default style.
		/// </summary>
		private object FindResource(string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return value;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			return null;
		}
	}
}
