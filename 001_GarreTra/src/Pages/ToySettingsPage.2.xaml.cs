using GarreTra.Device.Requests;
using GarreTra.User;
using GarreTra.Worlds;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ToySettingsPage : ContentPage
	{
		public ToySettingsPage(
			UserToy user,
			World world,
			DeviceRequests.Request deviceRequest,
			ISettingDataTemplateSelector dataTemplateSelector)
		{
			InitializeComponent();
			Header.Text = user.Attributes.DeviceName;
			// Replaces the selector declared in the page resources, so the injected selector picks
			// each setting's editor.
			List.ItemTemplate = dataTemplateSelector;
			// Overrides the XAML Items binding; the list shows this request's settings directly.
			List.ItemsSource = deviceRequest.Settings;
		}
		private void Submit_Clicked(object sender, EventArgs e)
		{
			Navigation.PopModalAsync();
		}
	}
}
