// Stand-in for Android.App.Service: the host (AndroidHost) creates it on the main looper when the app
// starts it (OnCreate, then OnStartCommand for each start) and destroys it when stopped (OnDestroy).
// StartForeground posts its notification with the given id (no tag); StopForeground(true) takes it away.
using Android.Content;
using Android.OS;

namespace Android.App
{
    public abstract class Service : Context
    {
        internal int StartId;

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) =>
            StartCommandResult.Sticky;

        public virtual void OnDestroy()
        {
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            AndroidHost.Print($"{GetType().Name} runs in the foreground");
            NotificationManager.Instance.Notify(null, id, notification);
        }

        public void StopForeground(bool removeNotification) =>
            AndroidHost.Print($"{GetType().Name} leaves the foreground{(removeNotification ? ", its notification removed" : string.Empty)}");

        public void StopSelf() => AndroidHost.StopService(GetType());
    }

    public enum StartCommandResult
    {
        Sticky = 1,
    }

    public enum StartCommandFlags
    {
    }
}
