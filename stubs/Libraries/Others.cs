// Stand-ins for NativeMedia, Plugin.Messaging, BarcodeScanner.Mobile and Aurora: the members the app calls, doing their plain work.
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

namespace NativeMedia
{
    public static class Platform
    {
        // The request code NativeMedia's pickers start their activities with; only those results are its own.
        public const int RequestCode = 0x4E4D;

        public static (Result Result, Intent Data)? LastResult { get; private set; }

        /// <summary>
        /// Only logs; the library keeps the activity to start its pickers.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) => Log.Info("NativeMedia", "Initialized for " + activity.GetType().Name);
        public static bool CheckCanProcessResult(int requestCode, Result resultCode, Intent intent) => requestCode == RequestCode;

        public static void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
            // Only stores the result; the library completes the waiting picker call with it.
            if (CheckCanProcessResult(requestCode, resultCode, intent)) LastResult = (resultCode, intent);
        }
    }
}

namespace Plugin.Messaging
{
    public static class CrossMessaging
    {
        public static Messaging Current { get; } = new();
    }

    public sealed class Messaging
    {
        readonly MessagingSettings _settings = new();
        public MessagingSettings Settings() => _settings;
    }

    public sealed class MessagingSettings
    {
        public EmailSettings Email { get; } = new();
    }

    public sealed class EmailSettings
    {
        public bool UseStrictMode { get; set; } = true;
    }
}

namespace BarcodeScanner.Mobile.XamarinForms.Droid
{
    public static class RendererInitializer
    {
        public static void Init() => Log.Info("BarcodeScanner", "Renderers initialized");
    }
}

namespace Aurora
{
    public static class ComponentLoader
    {
        public static void Init(string appName) => Log.Info("Aurora", "Components loaded for " + appName);
    }

    public static class EmbeddedResourceLoader
    {
        public static void LoadAssembly(Assembly assembly) =>
            Log.Info("Aurora", $"Loaded {assembly.GetManifestResourceNames().Length} embedded resources of {assembly.GetName().Name}");
    }
}
