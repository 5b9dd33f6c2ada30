// Stand-in for Firebase Analytics and Crashlytics: events and settings are recorded to the phone's log.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

namespace Firebase.Analytics
{
    /// <summary>
    /// Only logged; the real SDK uploads events.
    /// </summary>
    public sealed class FirebaseAnalytics : Java.Lang.Object
    {
        static readonly FirebaseAnalytics Instance = new();
        FirebaseAnalytics() { }

        public static FirebaseAnalytics GetInstance(Context context) => Instance;

        public void SetUserId(string id) => Log.Info("FA", "Setting user id: " + id);

        public void LogEvent(string name, Bundle parameters) => Log.Info("FA", $"Logging event: {name}, {parameters?.ToString() ?? "Bundle[{}]"}");

        public void SetCurrentScreen(Activity activity, string screenName, string screenClassOverride) =>
            Log.Info("FA", $"Setting current screen to {screenName} ({screenClassOverride ?? activity?.GetType().Name})");
    }
}

namespace Firebase.Crashlytics
{
    public sealed class FirebaseCrashlytics : Java.Lang.Object
    {
        FirebaseCrashlytics() { }
        public static FirebaseCrashlytics Instance { get; } = new();

        /// <summary>
        /// Only logged; the real setting persists across runs.
        /// </summary>
        public void SetCrashlyticsCollectionEnabled(bool enabled) =>
            Log.Info("FirebaseCrashlytics", "Crashlytics collection " + (enabled ? "enabled" : "disabled"));
    }
}
