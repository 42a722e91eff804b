// Stand-in for Android.OS.Environment: AndroidDevice names it in a using alias but calls nothing of it.
namespace Android.OS
{
    public static class Environment
    {
    }
}
