/*
 * Shows one Bluetooth toy as a list cell, with a signal-strength icon and an RSSI line graph.
 * OnBindingContextChanged attaches the cell to the bound toy and subscribes to its property
 * changes. OnAppearing starts a one-second timer and OnDisappearing stops it. Both the timer and
 * the toy's RssiValues notifications run UpdateRssiGraph on the main thread. That method redraws
 * only while _isGraphEnabled is set and the toy is connected, and tapping a connected toy opens
 * its settings page.
 */
using System;
using System.Collections.Generic;
using GarreTra.Toys.Base;
using Plugin.BLE.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Math = System.Math;
using Timer = System.Threading.Timer;

namespace GarreTra.Pages.Elements
{
	public partial class ToyViewCell : ViewCell
	{
		private BasicBluetoothToyBase toy;
		private Timer graphBuilder;
		private bool _isGraphEnabled;
		/// <summary>
		/// Holds 32 values. OnBindingContextChanged fills it with zeros up to its capacity, and
		/// each update drops the first value and appends one, so its count stays fixed and sets the
		/// column width.
		/// </summary>
		private readonly List<int> rssiHistory = new List<int>(32);

		public ToyViewCell()
		{
			InitializeComponent();
		}

		protected override void OnTapped()
		{
			base.OnTapped();
			if (this.toy == null)
				return;
			switch (toy.State)
			{
				case DeviceState.Connected:
					// Stops redraws before leaving for the settings page.
					_isGraphEnabled = false;
					App.Current.Navigate(new ToySettingsPage(
						toy.DisplayName, toy.Settings));
					break;
				case DeviceState.Disconnected:
				case DeviceState.Connecting:
				case DeviceState.Limited:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		protected override void OnAppearing()
		{
			this.RssiGraph.Points = new PointCollection();
			OnPropertyChanged(nameof(Polygon.Points));
			// Reuses a timer that already exists, so appearing more than once does not stack
			// timers; ticks start at once and repeat each second.
			graphBuilder = graphBuilder ?? new Timer((_) => { MainThread.BeginInvokeOnMainThread(UpdateRssiGraph); }, null, 0, 1000);
			_isGraphEnabled = true;
			base.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			_isGraphEnabled = false;
			base.OnDisappearing();
			graphBuilder?.Dispose();
			graphBuilder = null;
		}

		protected override void OnBindingContextChanged()
		{
			// Unsubscribes the previous toy first, so a reused cell no longer updates from it.
			if (toy != null)
				toy.PropertyChanged -= this.PropertyUpdateHandler;
			this.rssiHistory.Clear();
			for (var i = 0; i < rssiHistory.Capacity; i++)
				this.rssiHistory.Add(0);
			if (BindingContext is BasicBluetoothToyBase newToy)
			{
				base.OnBindingContextChanged();
				this.toy = newToy;
				this.toy.PropertyChanged += this.PropertyUpdateHandler;
				this.IsEnabled = true;
				this.PropertyUpdateHandler(this.toy,
					new global::System.ComponentModel.PropertyChangedEventArgs(string.Empty));
			}
			else
			{
				base.OnBindingContextChanged();
				base.BindingContext = null;
				this.IsEnabled = false;
			}
		}

		private void PropertyUpdateHandler(object sender, global::System.ComponentModel.PropertyChangedEventArgs args)
		{
			try
			{
				// Notifications come from Bluetooth threads too; the graph is changed on the main thread.
				var device = (BasicBluetoothToyBase) sender;
				MainThread.BeginInvokeOnMainThread(() =>
				{
					switch (args.PropertyName)
					{
						case nameof(BasicBluetoothToyBase.State):
							if (device.State != DeviceState.Connected)
								this.RssiGraph.Points.Clear();
							break;
						case nameof(BasicBluetoothToyBase.RssiValues):
							this.UpdateRssiGraph();
							break;
					}
				});
			}
			catch (Exception)
			{
				// ignored
			}
		}

		private void UpdateRssiGraph()
		{
			if (!_isGraphEnabled)
				return;
			var rssi = toy?.Rssi;
			if (toy == null || toy.State != DeviceState.Connected || !rssi.HasValue || this.RssiGraph == null)
				return;
			// Picks the icon glyph and color from thresholds at -90, -85 and -75 dBm, with weaker
			// signals getting the redder colors.
			this.Icon.Source = new FontImageSource
			{
				FontFamily = "Icons",
				Glyph = rssi < -90
					? "\uF26C"
					: rssi < -85
						? "\uF26E"
						: rssi < -75 ? "\uF26F" : "\uF26D",
				Color = rssi < -90 
					? Color.DarkRed 
					: rssi < -85 ? Color.Crimson : rssi < -75 ? Color.GreenYellow : Color.Green,
			};
			// Integer division: a graph 200 wide over 32 entries gives columns 6 wide.
			var width = (int) this.RssiGraph.Width / rssiHistory.Count;
			var height = this.RssiGraph.HeightRequest;
			// insert current RSSI value in history instead of oldest
			this.rssiHistory.RemoveAt(0);
			// Maps -50 to -100 dBm onto height down to 0, clamping values outside that range; with
			// a height of 40, -75 gives (1 - 25/50) * 40 = 20.
			this.rssiHistory.Add((int) ((1 - Math.Clamp(Math.Abs(rssi.Value) - 50, 0, 50) / 50d) * height));
			// rebuild graph from history
			this.RssiGraph.Points.Clear();
			this.RssiGraph.Points.Add(new Point(0, height));
			this.RssiGraph.Points.Add(new Point(0, 0));
			for (var i = 0; i < this.toy.RssiValues.Count; i++)
				this.RssiGraph.Points.Add(new Point(
					i * width,
					(int) ((1 - Math.Clamp(Math.Abs(this.toy.RssiValues[i]) - 50, 0, 50) / 50d) * height)));
			// Closes the polygon at the baseline under the last sample, capped at the graph's
			// width.
			this.RssiGraph.Points.Add(new Point(
				Math.Min(this.toy.RssiValues.Count * width - width,
					(int) this.RssiGraph.Width), height));
		}
	}
}
