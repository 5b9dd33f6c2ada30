// Stand-in for AndroidX.Core (ActivityCompat, ContextCompat): runtime permissions on the phone (Android.Scene.Phone).
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Scene;

namespace AndroidX.Core.App
{
    public class ActivityCompat : Java.Lang.Object
    {
        // Prompts for the permissions not yet granted; the result reaches the activity's OnRequestPermissionsResult.
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            Phone.RequestPermissions(activity, permissions, requestCode);

        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => Phone.ShouldShowRationale(permission);
    }
}

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Phone.IsGranted(permission) ? Permission.Granted : Permission.Denied;
    }
}
