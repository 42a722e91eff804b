// Stand-in for Android.OS.IBinder and Binder: what a service's OnBind returns; nothing binds to a
// service here.
namespace Android.OS
{
    public interface IBinder
    {
    }

    public class Binder : IBinder
    {
    }
}
