// Stand-in for Xamarin.CommunityToolkit.Helpers.XCT: Init has nothing to set up here; calling it only
// makes sure this assembly is loaded, as on a phone.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init()
        {
        }
    }
}
