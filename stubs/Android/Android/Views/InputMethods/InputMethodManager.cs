// Stand-in for Android.Views.InputMethods: AndroidDevice imports the namespace but calls nothing of it;
// InputMethodManager is here only so that the namespace exists.
namespace Android.Views.InputMethods
{
    public sealed class InputMethodManager
    {
        private InputMethodManager()
        {
        }
    }
}
