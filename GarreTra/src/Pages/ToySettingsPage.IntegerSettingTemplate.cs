/*
 * Builds the repeated row view for integer settings on the toy settings page. Each row is a
 * 140-unit container holding a card (a one-line name, a two-line description and a numeric entry
 * tied to the item's Value), followed by a separator. Styles are looked up by key, first in the
 * page's resources, then in the application's.
 */
using GarreTra.User;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace GarreTra.Pages {
    public partial class ToySettingsPage : ContentPage {
        private DataTemplate CreateIntegerSettingTemplate() {
            // The factory runs once for each displayed item, so every row gets its own controls,
            // and the bindings resolve against that item.
            return new DataTemplate(() => {
                var container = new StackLayout { HeightRequest = 140d };

                var card = new StackLayout();
                card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

                var content = new StackLayout { Margin = new Thickness(12d, 6d, 12d, 12d) };

                var name = new Label { MaxLines = 1, Style = FindStyle("Header") };
                name.SetBinding(Label.TextProperty, nameof(IntegerSetting.Name));
                content.Children.Add(name);

                var description = new Label { MaxLines = 2, Style = FindStyle("Caption") };
                description.SetBinding(Label.TextProperty, nameof(IntegerSetting.Description));
                content.Children.Add(description);

                var value = new Entry { Keyboard = Keyboard.Numeric };
                value.SetBinding(Entry.TextProperty, nameof(IntegerSetting.Value));
                content.Children.Add(value);

                card.Children.Add(content);
                container.Children.Add(card);

                var separator = new BoxView { Style = FindStyle("Separator") };
                container.Children.Add(separator);

                return container;
            });
        }

        private Style FindStyle(string key) {
            object value;
            // A page-level key hides an application-level one. If the key is found but its value
            // is not a Style, the method returns null and does not try the application resources.
            if (Resources != null && Resources.TryGetValue(key, out value)) {
                return value as Style;
            }
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value)) {
                return value as Style;
            }
            // A null Style leaves the control with its default look.
            return null;
        }
    }
}
