// Stand-in for Xamarin.CommunityToolkit.Converters.IntToBoolConverter: an int converts to true when it
// is not 0 (WebPage shows its clear button while the URL entry holds text).
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Converters
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int number ? number != 0 : throw new ArgumentException("Value is not an int.", nameof(value));

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("GarreTra binds this converter one way only.");
    }
}
