// Stand-in for Android.App.Application: Application.Context is the one application context of this
// process.
using Android.Content;

namespace Android.App
{
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }
}
