/*
 * Shows a titled list of setting containers, each drawn by a template a selector picks, with most
 * of the selector's templates built in code. Submit saves every container in list order, then
 * returns to the main page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToySettingsPage : ContentPage
    {
        /// <summary>
        /// Kept so Submit saves the same containers the list displays.
        /// </summary>
        private readonly IReadOnlyList<User.ISettingContainer> settings;

        public ToySettingsPage(string title, IReadOnlyList<User.ISettingContainer> settings)
        {
            this.settings = settings;

            // Must precede the Resources lookup and Header/List use, which exist only after the
            // XAML loads.
            InitializeComponent();

            // The code-built templates replace the XAML ones; only the enum template stays from
            // the XAML.
            var selector = (SettingDataTemplateSelector)Resources["SettingDataTemplateSelector"];
            selector.StringSettingTemplate = CreateStringSettingTemplate();
            selector.IntegerSettingTemplate = CreateIntegerSettingTemplate();
            selector.DoubleSettingTemplate = new DataTemplate(LoadDoubleSettingTemplate);
            selector.ToggleSettingTemplate = CreateToggleSettingTemplate();
            selector.RangeIntegerSettingTemplate = new DataTemplate(() => new RangeSettingTemplate().LoadDataTemplate());
            selector.RangeDoubleSettingTemplate = CreateRangeDoubleSettingTemplate();
            selector.LowerUpperDoubleSettingTemplate = CreateLowerUpperDoubleSettingTemplate();

            Title = title;
            Header.Text = title;
            List.ItemsSource = settings;
        }

        void Submit_Clicked(object sender, EventArgs e)
        {
            foreach (var setting in settings)
            {
                // An exception here stops the loop and skips navigation.
                setting.SaveValue();
            }
            App.Current.NavigateToMainPage();
        }
    }
}
