using System;
using System.ComponentModel;

using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GarreTra.Toys;
using GarreTra.Toys.Contracts;

namespace GarreTra.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ToysPage : ContentPage
	{
		private readonly ToysContainer devices;
		private readonly System.Hardware hardware;

		public ToysPage(ToysContainer devices, System.Hardware hardware)
		{
			this.devices = devices ?? throw new ArgumentNullException(nameof(devices));
			this.hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));

			InitializeComponent();
			BindingContext = devices;
		}

		private void HardwareStateChanged(object sender, System.Hardware.HardwareInfo args)
		{
			RefreshView.IsEnabled = args.bluetooth;
			BluetoothDisabledMessage.IsVisible = !args.bluetooth;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			devices.PropertyChanged += IsScanningPropertyChanged;
			hardware.StateChanged += HardwareStateChanged;

			RefreshView.IsRefreshing = devices.IsScanning;

			// Applies the current Bluetooth state at once, since StateChanged only reports later
			// changes.
			HardwareStateChanged(hardware, hardware.Status);
		}

		protected override void OnDisappearing()
		{
			// Unsubscribes so a hidden page neither updates its views nor is kept alive by the
			// longer-lived objects.
			devices.PropertyChanged -= IsScanningPropertyChanged;
			hardware.StateChanged -= HardwareStateChanged;

			base.OnDisappearing();
		}

		private void IsScanningPropertyChanged(object sender, PropertyChangedEventArgs arg)
		{
			if (arg.PropertyName != nameof(devices.IsScanning)) return;

			RefreshView.IsRefreshing = devices.IsScanning;
		}

		private void RefreshView_Refreshing(object sender, EventArgs arg)
		{
			// Setting IsRefreshing to true, by the Scan button or the scanning-state handler, raises
			// Refreshing too; returning when both already agree keeps a state echo from starting
			// or stopping a scan twice.
			if (RefreshView.IsRefreshing == devices.IsScanning) return;

			if (RefreshView.IsRefreshing)
			{
				devices.BeginScanning();
				return;
			}
			else
			{
				devices.StopScanning();
				return;
			} 
		}

		private void Button_Clicked(object sender, EventArgs arg)
		{
			// Flips IsRefreshing and the bindings swap Stop and Scan; turning it on raises
			// Refreshing, which starts the scan, turning it off raises nothing, so Stop stops it here.
			RefreshView.IsRefreshing ^= true;
			if (!RefreshView.IsRefreshing)
				devices.StopScanning();
		}
	}
}
