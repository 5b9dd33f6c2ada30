// Host-side scene of the Android stand-in (not Android API): the phone's main looper, output, system services,
// broadcasts, activities, manifest, dialogs, permissions and API level. Other owners add members in their own partial files.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.OS;

namespace Android.Scene;

public static partial class Phone
{
    // ---- main looper ----
    static readonly BlockingCollection<Action> Queue = new();
    static readonly Lazy<Looper> Main = new(StartMain);
    static Thread _mainThread;

    internal static Looper MainLooper => Main.Value;
    internal static SynchronizationContext MainContext { get; } = new MainSynchronizationContext();
    internal static bool IsMainThread => Thread.CurrentThread == _mainThread;

    static Looper StartMain()
    {
        _mainThread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(MainContext);
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                // An exception thrown by a posted action is written to the output and the loop
                // goes on, whereas Android ends the app's process on an uncaught main-thread
                // exception.
                try { action(); }
                catch (System.Exception e) { Output("E/AndroidRuntime: FATAL EXCEPTION: main " + e); }
            }
        }) { IsBackground = true, Name = "main" };
        _mainThread.Start();
        return new Looper();
    }

    internal static void Post(Action action)
    {
        _ = MainLooper;
        Queue.Add(action);
    }

    public static void RunOnMain(Action action) => RunOnMain<object>(() => { action(); return null; });

    public static T RunOnMain<T>(Func<T> func)
    {
        _ = MainLooper;
        if (IsMainThread) return func();
        T result = default;
        ExceptionDispatchInfo error = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            try { result = func(); }
            catch (System.Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
        return result;
    }

    sealed class MainSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Phone.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => RunOnMain(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    // ---- output, services, API level ----
    public static Action<string> Output { get; set; } = Console.WriteLine;

    static Dictionary<string, Func<Java.Lang.Object>> _services;
    internal static Dictionary<string, Func<Java.Lang.Object>> SystemServices =>
        LazyInitializer.EnsureInitialized(ref _services, () => new() { ["input_method"] = () => InputMethods });
    static readonly Android.Views.InputMethods.InputMethodManager InputMethods = new();

    internal static int SdkInt { get; set; } = 33;
    internal static HashSet<string> Features { get; } = new() { "android.hardware.bluetooth", PackageManager.FeatureBluetoothLe, "android.hardware.usb.host", "android.hardware.nfc", "android.hardware.wifi" };
    public static PackageManager PackageManager { get; } = new();

    // ---- broadcasts ----
    static readonly List<(Context Context, BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new();

    internal static void Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
    {
        lock (Receivers) Receivers.Add((context, receiver, filter));
    }

    internal static void Unregister(BroadcastReceiver receiver)
    {
        lock (Receivers)
            if (Receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
    }

    public static int RegisteredReceivers(string action)
    {
        lock (Receivers) return Receivers.Count(r => r.Filter.HasAction(action));
    }

    // Delivers on the main thread to every receiver registered for the intent's action.
    internal static void SendBroadcast(Intent intent) => Post(() =>
    {
        List<(Context Context, BroadcastReceiver Receiver, IntentFilter Filter)> targets;
        lock (Receivers) targets = Receivers.Where(r => r.Filter.HasAction(intent.Action)).ToList();
        foreach (var t in targets)
            t.Receiver.OnReceive(t.Context, intent);
    });

    // ---- activities ----
    static readonly List<Activity> Stack = new();

    public static Activity Current => RunOnMain(() => Stack.LastOrDefault() is { Resumed: true } a ? a : null);

    public static T Launch<T>(Intent intent = null) where T : Activity, new() => RunOnMain(() =>
    {
        var activity = new T();
        Start(activity, intent ?? new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher));
        return activity;
    });

    public static void Pause() => RunOnMain(() => { if (Stack.LastOrDefault() is { Resumed: true } a) a.PerformPause(); });
    public static void Resume() => RunOnMain(() => { if (Stack.LastOrDefault() is { Resumed: false } a) a.PerformResume(); });
    public static void BackPressed() => RunOnMain(() => Stack.LastOrDefault()?.OnBackPressed());

    // What Android does with an intent aimed at the app: the component it names, else the manifest's matching
    // activity or enabled activity-alias (for a USB attach, one whose device filter lists the device). A running
    // single-instance activity gets OnNewIntent; otherwise one is started.
    public static void Deliver(Intent intent) => RunOnMain(() =>
    {
        var name = intent.Component?.ClassName ?? Resolve(intent);
        var type = name == null ? null : FindActivityType(name);
        if (type == null)
        {
            Output($"W/ActivityTaskManager: No activity found to handle {intent}");
            return;
        }
        var mode = type.GetCustomAttributes(typeof(ActivityAttribute), false).OfType<ActivityAttribute>().FirstOrDefault()?.LaunchMode;
        var running = Stack.LastOrDefault(a => a.GetType() == type);
        // Only SingleInstance and SingleTask reuse a running activity here; Android also sends
        // OnNewIntent to a SingleTop activity already on top, which this starts anew.
        if (running != null && mode is LaunchMode.SingleInstance or LaunchMode.SingleTask)
        {
            if (Stack.LastOrDefault() is { Resumed: true } top) top.PerformPause();
            Stack.Remove(running);
            Stack.Add(running);
            running.PerformNewIntent(intent);
            running.PerformResume();
        }
        else
            Start((Activity)Activator.CreateInstance(type), intent);
    });

    // The result of an activity started for a result reaches the activity on top.
    public static void SendActivityResult(int requestCode, Result resultCode, Intent data) =>
        RunOnMain(() => Stack.LastOrDefault()?.PerformActivityResult(requestCode, resultCode, data));

    static void Start(Activity activity, Intent intent)
    {
        if (Stack.LastOrDefault() is { Resumed: true } top) top.PerformPause();
        Stack.Add(activity);
        activity.Intent = intent;
        activity.PerformCreate(null);
        if (activity.IsFinishing) return;
        activity.PerformPostCreate(null);
        activity.PerformResume();
    }

    internal static void Remove(Activity activity)
    {
        var wasTop = Stack.LastOrDefault() == activity;
        if (activity.Resumed) activity.PerformPause();
        Stack.Remove(activity);
        if (Stack.Count == 0) Output("[Home] The app closed."); // the phone shows its home screen
        else if (wasTop && Stack.LastOrDefault() is { Resumed: false } next) next.PerformResume();
    }

    static Type FindActivityType(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                 .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                 .FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract &&
                                      (t.FullName == name || t.GetCustomAttributes(typeof(ActivityAttribute), false).OfType<ActivityAttribute>().Any(x => x.Name == name)));

    // ---- manifest ----
    static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
    static string _manifest;
    static XElement _manifestXml;

    // Path of the app's AndroidManifest.xml (default: the one beside the program, if any).
    public static string Manifest
    {
        get => _manifest ??= File.Exists(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")) ? Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml") : null;
        set { _manifest = value; _manifestXml = null; }
    }

    static XElement ManifestXml => _manifestXml ??= Manifest == null ? new XElement("manifest") : XElement.Load(Manifest);
    internal static string PackageName => (string)ManifestXml.Attribute("package");

    static string FullName(XElement e, string attribute = "name")
    {
        var n = (string)e.Attribute(A + attribute);
        return n != null && n.StartsWith('.') ? PackageName + n : n;
    }

    static IEnumerable<XElement> Components => ManifestXml.Elements("application").Elements()
                                                         .Where(e => e.Name.LocalName is "activity" or "activity-alias" or "receiver" or "service");

    internal static bool Declares(ComponentName c) => c.PackageName == PackageName && Components.Any(e => FullName(e) == c.ClassName);

    static string Resolve(Intent intent)
    {
        foreach (var e in Components.Where(e => e.Name.LocalName is "activity" or "activity-alias"))
        {
            // Only the action is compared, whereas Android's intent resolution also matches the
            // filter's categories and data.
            if (!e.Elements("intent-filter").Elements("action").Any(a => (string)a.Attribute(A + "name") == intent.Action)) continue;
            if (intent.Action == UsbManager.ActionUsbDeviceAttached && !Usb.Filters(e, intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice)) continue;
            var state = PackageManager.GetComponentEnabledSetting(new ComponentName(PackageName, FullName(e)));
            var enabled = state == ComponentEnabledState.Enabled || state == ComponentEnabledState.Default && (string)e.Attribute(A + "enabled") != "false";
            if (enabled) return e.Name.LocalName == "activity" ? FullName(e) : FullName(e, "targetActivity");
        }
        return null;
    }

    // ---- dialogs ----
    public sealed class Dialog
    {
        internal Dialog(string title, string message, string[] buttons, Action<string> onAnswer)
        {
            Title = title;
            Message = message;
            Buttons = buttons;
            OnAnswer = onAnswer;
        }

        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Buttons { get; }
        internal Action<string> OnAnswer { get; }
        public override string ToString() => $"[Dialog] {Title}: {Message} [{string.Join("] [", Buttons)}]";
    }

    static readonly List<Dialog> OpenDialogs = new();
    public static IReadOnlyList<Dialog> Dialogs { get { lock (OpenDialogs) return OpenDialogs.ToList(); } }
    public static event Action<Dialog> DialogShown;

    // Puts a dialog on screen; onAnswer runs on the main thread with the button pressed.
    internal static Dialog ShowDialog(string title, string message, string[] buttons, Action<string> onAnswer)
    {
        var dialog = new Dialog(title, message, buttons, onAnswer);
        Output(dialog.ToString());
        lock (OpenDialogs) OpenDialogs.Add(dialog);
        DialogShown?.Invoke(dialog);
        return dialog;
    }

    // Presses a button of the top dialog.
    public static void Answer(string button)
    {
        Dialog dialog;
        lock (OpenDialogs)
        {
            dialog = OpenDialogs.LastOrDefault() ?? throw new InvalidOperationException("No dialog is shown.");
            if (!dialog.Buttons.Contains(button)) throw new ArgumentException($"The dialog has no button '{button}'.");
            OpenDialogs.Remove(dialog);
        }
        Output($"[Dialog] {dialog.Title}: pressed {button}");
        if (IsMainThread) Post(() => dialog.OnAnswer(button));
        else RunOnMain(() => dialog.OnAnswer(button));
    }

    // ---- permissions ----
    public static HashSet<string> GrantedPermissions { get; } = new();
    static readonly HashSet<string> Denied = new();
    /// <summary>
    /// Only these count as runtime permissions; any other name, including Android's other dangerous
    /// ones such as RECORD_AUDIO, is treated as granted at install.
    /// </summary>
    static readonly string[] Runtime =
    {
        "android.permission.ACCESS_COARSE_LOCATION", "android.permission.ACCESS_FINE_LOCATION", "android.permission.BLUETOOTH_SCAN",
        "android.permission.BLUETOOTH_CONNECT", "android.permission.BLUETOOTH_ADVERTISE", "android.permission.CAMERA",
        "android.permission.READ_EXTERNAL_STORAGE", "android.permission.WRITE_EXTERNAL_STORAGE", "android.permission.POST_NOTIFICATIONS"
    };

    // Install-time (normal) permissions are granted; runtime ones only once allowed.
    internal static bool IsGranted(string permission)
    {
        lock (GrantedPermissions) return !Runtime.Contains(permission) || GrantedPermissions.Contains(permission);
    }

    /// <summary>
    /// True after any denial for as long as the permission stays ungranted, whereas Android gives
    /// false once the user chooses not to be asked again.
    /// </summary>
    internal static bool ShouldShowRationale(string permission)
    {
        lock (GrantedPermissions) return !IsGranted(permission) && Denied.Contains(permission);
    }

    internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Post(() =>
    {
        var missing = permissions.Where(p => !IsGranted(p)).Distinct().ToArray();
        void Finish() => activity.OnRequestPermissionsResult(requestCode, permissions,
            permissions.Select(p => IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray());
        if (missing.Length == 0)
        {
            Finish();
            return;
        }
        // One dialog covers every missing permission and one answer settles them all, whereas
        // Android asks per permission group.
        ShowDialog("Permission", $"Allow {PackageName} to use {string.Join(", ", missing.Select(p => p.Split('.').Last()))}?", new[] { "Allow", "Deny" }, answer =>
        {
            lock (GrantedPermissions)
                if (answer == "Allow") { GrantedPermissions.UnionWith(missing); Denied.ExceptWith(missing); }
                else Denied.UnionWith(missing);
            Finish();
        });
    });

    // Back to a fresh phone: no activities, receivers, dialogs, permissions or component states; API 33.
    public static void Reset() => RunOnMain(() =>
    {
        for (var i = Stack.Count - 1; i >= 0; i--) if (Stack[i].Resumed) Stack[i].PerformPause();
        Stack.Clear();
        lock (Receivers) Receivers.Clear();
        lock (OpenDialogs) OpenDialogs.Clear();
        lock (GrantedPermissions) { GrantedPermissions.Clear(); Denied.Clear(); }
        PackageManager.Reset();
        SdkInt = 33;
    });
}
