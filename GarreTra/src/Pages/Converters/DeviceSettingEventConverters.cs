using System;
using System.Globalization;
using Xamarin.Forms;

namespace GarreTra.Pages.Converters
{
    /// <summary>
    /// Converters that turn an entry's events into what a setting's command takes.
    /// </summary>
    public static class DeviceSettingEventConverters
    {
        /// <summary>
        /// Completed carries no data of its own, so the entry it came from, given as the converter
        /// parameter, is turned into its text.
        /// </summary>
        public static readonly IValueConverter CompletedConverter = new CompletedEventConverter();

        private sealed class CompletedEventConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                (parameter as Entry)?.Text;

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }
    }
}
