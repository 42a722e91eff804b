// Stand-in for Firebase.FirebaseApp: InitializeApp makes the default app, which FirebaseAnalytics needs
// before it gives an instance (as on a phone, where it throws without one).
using Android.Content;

namespace Firebase
{
    public sealed class FirebaseApp
    {
        private FirebaseApp()
        {
        }

        internal static FirebaseApp Default { get; private set; }

        public static FirebaseApp InitializeApp(Context context)
        {
            if (Default == null)
            {
                Default = new FirebaseApp();
                Android.AndroidHost.Print("Firebase app initialised");
            }
            return Default;
        }
    }
}
