// Stand-in for Android.Content: Context, Intent, IntentFilter, BroadcastReceiver, ComponentName.
using Android.OS;
using Android.Scene;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string UsbService = "usb";
        public const string WifiService = "wifi";
        public const string InputMethodService = "input_method";

        public virtual Java.Lang.Object GetSystemService(string name) =>
            Phone.SystemServices.TryGetValue(name, out var service) ? service() : null;

        public virtual Context ApplicationContext => Android.App.Application.Context;
        public virtual PM.PackageManager PackageManager => Phone.PackageManager;
        public virtual string PackageName => Phone.PackageName;

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Phone.Register(this, receiver, filter);
            return null;
        }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ActivityFlags flags) =>
            RegisterReceiver(receiver, filter);

        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Phone.Unregister(receiver);

        // As on Android, the activity starts after the caller's current step returns.
        public virtual void StartActivity(Intent intent, Bundle options) => Phone.Post(() => Phone.Deliver(intent));
        public virtual void StartActivity(Intent intent) => StartActivity(intent, null);

        int _theme;
        public virtual void SetTheme(int resid) => _theme = resid;
    }

    [Flags]
    public enum ActivityFlags
    {
        FromBackground = 0x4, NewTask = 0x10000000, SingleTop = 0x20000000, ClearTop = 0x4000000
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        readonly Dictionary<string, object> _extras = new();

        public Intent() { }
        public Intent(string action) => Action = action;
        public Intent(string action, Android.Net.Uri uri) : this(action) => Data = uri;

        public Intent(Intent o)
        {
            Action = o.Action;
            Data = o.Data;
            Component = o.Component;
            Package = o.Package;
            foreach (var e in o._extras) _extras[e.Key] = e.Value;
            foreach (var c in o.Categories) Categories.Add(c);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ComponentName Component { get; private set; }
        public string Package { get; private set; }
        public ICollection<string> Categories { get; } = new List<string>();

        public Intent SetComponent(ComponentName component) { Component = component; return this; }
        public Intent SetPackage(string packageName) { Package = packageName; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }

        public Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable[] value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtras(Intent src)
        {
            foreach (var e in src._extras) _extras[e.Key] = e.Value;
            return this;
        }

        Intent Put(string name, object value) { _extras[name] = value; return this; }

        public IParcelable GetParcelableExtra(string name) => _extras.TryGetValue(name, out var v) ? v as IParcelable : null;
        public IParcelable[] GetParcelableArrayExtra(string name) => _extras.TryGetValue(name, out var v) ? v as IParcelable[] : null;
        public bool GetBooleanExtra(string name, bool defaultValue) => _extras.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
        public int GetIntExtra(string name, int defaultValue) => _extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;

        public override string ToString() =>
            $"Intent {{ act={Action}{(Data != null ? " dat=" + Data : "")}{(Component != null ? " cmp=" + Component : "")}{(_extras.Count > 0 ? " (has extras)" : "")} }}";
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> _actions = new();
        public IntentFilter() { }
        public IntentFilter(string action) => _actions.Add(action);
        public void AddAction(string action) => _actions.Add(action);
        public bool HasAction(string action) => _actions.Contains(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }
        public string ClassName { get; }
        public override bool Equals(object obj) => obj is ComponentName c && c.PackageName == PackageName && c.ClassName == ClassName;
        public override int GetHashCode() => HashCode.Combine(PackageName, ClassName);
        public override string ToString() => PackageName + "/" + ClassName;
    }

    public interface IDialogInterface : Android.Runtime.IJavaObject { }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;
        public int Which { get; }
    }
}

namespace Android.Net
{
    // Stand-in for android.net.Uri (the data of VIEW intents).
    public sealed class Uri : Java.Lang.Object
    {
        readonly string _text;
        Uri(string text) => _text = text;
        public static Uri Parse(string uriString) => new(uriString);
        public override string ToString() => _text;
    }
}
