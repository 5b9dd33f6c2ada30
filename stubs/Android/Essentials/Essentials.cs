// Stand-in for Xamarin.Essentials (Platform, MainThread, Permissions, PermissionStatus), replacing the package whole:
// the main thread is the phone's main looper and permission requests go through the activity's permission prompt.
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Scene;
using AndroidX.Core.App;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        static readonly Dictionary<int, TaskCompletionSource<bool>> Pending = new();
        static int _nextRequestCode = 1000;

        static Activity _activity;

        /// <summary>
        /// Only stores this activity, whereas Xamarin.Essentials also tracks the current activity
        /// through lifecycle callbacks, so here the activity passed last stays in use until Init
        /// runs again.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) => _activity = activity;

        // Completes the permission request with this code (the activity forwards its results here).
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            TaskCompletionSource<bool> tcs;
            lock (Pending)
                if (!Pending.Remove(requestCode, out tcs)) return;
            tcs.TrySetResult(grantResults.Length > 0 && grantResults.All(r => r == Permission.Granted));
        }

        internal static Task<bool> RequestPermissions(string[] permissions)
        {
            var activity = _activity ?? throw new NullReferenceException("The current Activity can not be detected. Ensure that you have called Init in your Activity or Application class.");
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            int code;
            lock (Pending) Pending[code = _nextRequestCode++] = tcs;
            ActivityCompat.RequestPermissions(activity, permissions, code);
            return tcs.Task;
        }
    }

    public static class MainThread
    {
        internal static bool IsMainThread => Phone.IsMainThread;

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync<object>(() => { action(); return Task.FromResult<object>(null); });

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            InvokeOnMainThreadAsync<object>(async () => { await funcTask(); return null; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread) return funcTask();
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Phone.Post(async () =>
            {
                try { tcs.TrySetResult(await funcTask()); }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }
    }

    /// <summary>
    /// Xamarin.Essentials also has Unknown, Disabled and Restricted; only these two exist here.
    /// </summary>
    public enum PermissionStatus { Denied = 1, Granted = 3 }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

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
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => Array.Empty<(string, bool)>();

            string[] Runtime => RequiredPermissions.Where(p => p.isRuntime).Select(p => p.androidPermission).ToArray();

            /// <summary>
            /// No manifest check: Xamarin.Essentials throws PermissionException for a runtime
            /// permission the manifest does not declare.
            /// </summary>
            public override Task<PermissionStatus> CheckStatusAsync() =>
                Task.FromResult(Runtime.All(Phone.IsGranted) ? PermissionStatus.Granted : PermissionStatus.Denied);

            public override async Task<PermissionStatus> RequestAsync()
            {
                if (await CheckStatusAsync() == PermissionStatus.Granted) return PermissionStatus.Granted;
                if (!MainThread.IsMainThread) throw new PermissionException("Permission request must be invoked on main thread.");
                return await Platform.RequestPermissions(Runtime) ? PermissionStatus.Granted : PermissionStatus.Denied;
            }
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new[]
            {
                (Android.Manifest.Permission.AccessCoarseLocation, true), (Android.Manifest.Permission.AccessFineLocation, true)
            };
        }
    }
}
