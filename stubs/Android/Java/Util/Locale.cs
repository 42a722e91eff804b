// Stand-in for Java.Util: CookieContainer imports the namespace but calls nothing of it; Locale is here
// only so that the namespace exists.
namespace Java.Util
{
    public sealed class Locale
    {
        private Locale()
        {
        }
    }
}
