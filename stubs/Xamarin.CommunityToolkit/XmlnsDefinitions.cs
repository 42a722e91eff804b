// Stand-in for the toolkit's XAML namespace: http://xamarin.com/schemas/2020/toolkit maps onto the
// namespaces of this stand-in, so that the XAML compiler resolves xct:RangeSlider,
// xct:IntToBoolConverter and xct:EventToCommandBehavior.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]
[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Converters")]
[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Behaviors")]
