// Stand-in for AndroidX.Core.Graphics.Drawable.IconCompat: an icon given by its resource id, which
// nothing here draws.
using Android.Content;

namespace AndroidX.Core.Graphics.Drawable
{
    public sealed class IconCompat
    {
        public static IconCompat CreateWithResource(Context context, int resId) => new IconCompat();
    }
}
