// Stand-in for Android.App.Activity: a Context whose lifecycle callbacks the host (AndroidHost) calls on
// the main looper, printing each one. Like a root activity on Android 12 and later, the back button
// it does not handle moves it to the background (OnPause, OnStop). RequestPermissions asks the host,
// which grants them and answers through OnRequestPermissionsResult.
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public class Activity : Context
    {
        public Intent Intent { get; set; }

        internal ActivityState State { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnBackPressed() => AndroidHost.MoveToBack(this);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void RequestPermissions(string[] permissions, int requestCode) =>
            AndroidHost.RequestPermissions(this, permissions, requestCode);

        internal void PerformCreate()
        {
            Log("OnCreate");
            OnCreate(null);
            State = ActivityState.Created;
        }

        internal void PerformStart()
        {
            Log("OnStart");
            OnStart();
            State = ActivityState.Started;
        }

        internal void PerformResume()
        {
            Log("OnResume");
            OnResume();
            State = ActivityState.Resumed;
        }

        internal void PerformPause()
        {
            Log("OnPause");
            OnPause();
            State = ActivityState.Paused;
        }

        internal void PerformStop()
        {
            Log("OnStop");
            OnStop();
            State = ActivityState.Stopped;
        }

        internal void PerformNewIntent(Intent intent)
        {
            Log($"OnNewIntent {intent}");
            OnNewIntent(intent);
        }

        private void Log(string callback) => AndroidHost.Print($"{GetType().Name} {callback}");
    }

    internal enum ActivityState
    {
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
    }
}
