// Stand-in for Android.Resource.Drawable: ids of the system's media icons that the playback
// notification shows (the values are this stand-in's own; nothing draws them here).
namespace Android
{
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcMediaPause = 0x01080023;
            public const int IcMediaPlay = 0x01080024;
        }
    }
}
