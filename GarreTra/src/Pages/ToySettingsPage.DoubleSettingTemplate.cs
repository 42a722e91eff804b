/*
 * Builds, in code, the view for editing one numeric setting: a card with a one-line name header, a
 * two-line description and a numeric entry, then a separator beneath it. The labels and entry bind
 * by path to Name, Description and Value on whatever binding context the view is given. Styles
 * come from a lookup that checks the page's own resources first, then the application's, and
 * throws if neither has the key.
 */
namespace GarreTra.Pages {
    using global::System.Collections.Generic;
    using Xamarin.Forms;

    public partial class ToySettingsPage : ContentPage {

        private View LoadDoubleSettingTemplate() {
            var doubleEntryTemplate = new StackLayout {
                HeightRequest = 140.0
            };

            var card = new StackLayout();
            // A dynamic resource, so the card's background follows later changes to
            // "BackgroundColor", unlike the styles, which are read once.
            card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

            var content = new StackLayout {
                Margin = new Thickness(12.0, 6.0, 12.0, 12.0)
            };

            var nameLabel = new Label {
                MaxLines = 1,
                Style = (Style)FindStaticResource("Header")
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            content.Children.Add(nameLabel);

            var descriptionLabel = new Label {
                MaxLines = 2,
                Style = (Style)FindStaticResource("Caption")
            };
            descriptionLabel.SetBinding(Label.TextProperty, "Description");
            content.Children.Add(descriptionLabel);

            var valueEntry = new Entry {
                Keyboard = Keyboard.Numeric
            };
            // The binding path resolves only after a BindingContext is set on this view or one of
            // its parents.
            valueEntry.SetBinding(Entry.TextProperty, "Value");
            content.Children.Add(valueEntry);

            card.Children.Add(content);
            doubleEntryTemplate.Children.Add(card);

            var separator = new BoxView {
                Style = (Style)FindStaticResource("Separator")
            };
            doubleEntryTemplate.Children.Add(separator);

            return doubleEntryTemplate;
        }

        private object FindStaticResource(string key) {
            // The page's resources take precedence, so a page key shadows an application key of
            // the same name.
            if (Resources != null && Resources.TryGetValue(key, out var value)) {
                return value;
            }
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value)) {
                return value;
            }
            // A missing key fails while the template is being built, not later when it is shown.
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
