/*
 * Builds the row template for string settings: each row is a fixed-height stack holding a card,
 * with the setting's name, a short description and an editable value, followed by a separator. The
 * bindings are by property path, so each row shows whichever StringSetting becomes its binding
 * context.
 */
using GarreTra.User;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
namespace GarreTra.Pages
{
    public partial class ToySettingsPage : ContentPage
    {
        private DataTemplate CreateStringSettingTemplate()
        {
            // The factory runs once for each row it creates, so every row gets its own views.
            return new DataTemplate(() =>
            {
                var container = new StackLayout { HeightRequest = 140d };

                var card = new StackLayout();
                // A dynamic resource, unlike a plain set, follows later changes to the
                // "BackgroundColor" resource.
                card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

                var content = new StackLayout { Margin = new Thickness(12d, 6d, 12d, 12d) };

                var nameLabel = new Label { MaxLines = 1 };
                nameLabel.Style = (Style)FindResource("Header");
                nameLabel.SetBinding(Label.TextProperty, nameof(StringSetting.Name));
                content.Children.Add(nameLabel);

                var descriptionLabel = new Label { MaxLines = 2 };
                descriptionLabel.Style = (Style)FindResource("Caption");
                descriptionLabel.SetBinding(Label.TextProperty, nameof(StringSetting.Description));
                content.Children.Add(descriptionLabel);

                var valueEntry = new Entry();
                // Entry.Text binds two-way by default, so typed text is written back to Value.
                valueEntry.SetBinding(Entry.TextProperty, nameof(StringSetting.Value));
                content.Children.Add(valueEntry);

                card.Children.Add(content);
                container.Children.Add(card);

                var separator = new BoxView();
                separator.Style = (Style)FindResource("Separator");
                container.Children.Add(separator);

                return container;
            });
        }
    }
}
