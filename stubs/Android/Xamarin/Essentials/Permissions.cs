// Stand-in for the Android part of Xamarin.Essentials.Permissions and PermissionStatus: a permission is
// Granted when the host has granted every Android permission in its RequiredPermissions, and Denied
// otherwise (all start denied). RequestAsync asks through the activity given to Platform.Init for those
// not granted yet and completes when its OnRequestPermissionsResult reaches Platform.
using System.Linq;
using System.Threading.Tasks;
using Android;

namespace Xamarin.Essentials
{
    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();

            public abstract Task<PermissionStatus> RequestAsync();
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new (string androidPermission, bool isRuntime)[0];

            public override Task<PermissionStatus> CheckStatusAsync() =>
                Task.FromResult(RequiredPermissions.All(p => AndroidHost.IsGranted(p.androidPermission))
                    ? PermissionStatus.Granted
                    : PermissionStatus.Denied);

            public override Task<PermissionStatus> RequestAsync()
            {
                var missing = RequiredPermissions
                    .Where(p => p.isRuntime && !AndroidHost.IsGranted(p.androidPermission))
                    .Select(p => p.androidPermission)
                    .ToArray();
                return missing.Length == 0 ? CheckStatusAsync() : Platform.RequestAsync(missing);
            }
        }

        public class Camera : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { (Manifest.Permission.Camera, true) };
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { (Manifest.Permission.AccessCoarseLocation, true), (Manifest.Permission.AccessFineLocation, true) };
        }
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
    }
}
