// Stand-in for the Android part of Xamarin.Essentials.Platform: Init keeps the activity that permission
// requests go through, and OnRequestPermissionsResult (which the activity forwards) completes the
// request waiting on that request code.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Permission = Android.Content.PM.Permission;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        private static readonly Dictionary<int, TaskCompletionSource<PermissionStatus>> requests =
            new Dictionary<int, TaskCompletionSource<PermissionStatus>>();
        private static int nextRequestCode;

        internal static Activity CurrentActivity { get; private set; }

        /// <summary>
        /// Only the activity is kept and the bundle is ignored in this stub. Real
        /// Xamarin.Essentials also follows later activities through lifecycle callbacks, while here
        /// CurrentActivity stays this one until Init is called again.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            TaskCompletionSource<PermissionStatus> request;
            lock (requests)
            {
                if (!requests.TryGetValue(requestCode, out request))
                    return;
                requests.Remove(requestCode);
            }
            request.TrySetResult(grantResults.All(result => result == Permission.Granted) ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        internal static Task<PermissionStatus> RequestAsync(string[] permissions)
        {
            var request = new TaskCompletionSource<PermissionStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            int requestCode;
            lock (requests)
            {
                requestCode = ++nextRequestCode;
                requests.Add(requestCode, request);
            }
            CurrentActivity.RequestPermissions(permissions, requestCode);
            return request.Task;
        }
    }
}
