// Stand-ins for NativeMedia, Plugin.Messaging, BarcodeScanner.Mobile and Aurora: the members the app calls, doing their plain work.
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;

namespace NativeMedia
{
    public static class Platform
    {
        // The request code NativeMedia's pickers start their activities with; only those results are its own.
        public const int RequestCode = 0x4E4D;

        public static Activity Activity { get; private set; }
        public static (Result Result, Intent Data)? LastResult { get; private set; }

        public static void Init(Activity activity, Bundle bundle) => Activity = activity;
        public static bool CheckCanProcessResult(int requestCode, Result resultCode, Intent intent) => requestCode == RequestCode;

        public static void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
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
        public static bool IsInitialized { get; private set; }
        public static void Init() => IsInitialized = true;
    }
}

namespace Aurora
{
    public static class ComponentLoader
    {
        public static string AppName { get; private set; }
        public static void Init(string appName) => AppName = appName;
    }

    public static class EmbeddedResourceLoader
    {
        static readonly List<Assembly> Loaded = new();
        public static IReadOnlyList<Assembly> Assemblies { get { lock (Loaded) return Loaded.ToList(); } }

        public static void LoadAssembly(Assembly assembly)
        {
            lock (Loaded) if (!Loaded.Contains(assembly)) Loaded.Add(assembly);
        }
    }
}
