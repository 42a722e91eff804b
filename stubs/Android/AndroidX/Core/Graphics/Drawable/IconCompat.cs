// Stand-in for AndroidX.Core.Graphics.Drawable.IconCompat: an icon given by its resource id.
using Android.Content;

namespace AndroidX.Core.Graphics.Drawable
{
    public sealed class IconCompat
    {
        private IconCompat(int resId)
        {
            ResId = resId;
        }

        public int ResId { get; }

        public static IconCompat CreateWithResource(Context context, int resId) => new IconCompat(resId);
    }
}
