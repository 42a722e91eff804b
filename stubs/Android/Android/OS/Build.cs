// Stand-in for Android.OS.Build and BuildVersionCodes: the phone runs Android 12 (API 31, S) unless a
// test sets Build.VERSION.SdkInt; its serial number is hidden ("unknown"), as it is for apps since
// Android 8.
namespace Android.OS
{
    public static class Build
    {
        public static string Serial => "unknown";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.S;
        }
    }

    public enum BuildVersionCodes
    {
        O = 26,
        S = 31,
    }
}
