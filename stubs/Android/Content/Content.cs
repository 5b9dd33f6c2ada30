// Stand-in for Android.Content (Context, Intent, ActivityFlags, IntentFilter, BroadcastReceiver, ComponentName,
// DialogClickEventArgs) and Android.Net.Uri.
using Android.OS;
using Android.Scene;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string UsbService = "usb";
        public const string InputMethodService = "input_method";

        public virtual Java.Lang.Object GetSystemService(string name) =>
            Phone.SystemServices.TryGetValue(name, out var service) ? service() : null;

        public virtual Context ApplicationContext => Android.App.Application.Context;
        public virtual PM.PackageManager PackageManager => Phone.PackageManager;

        /// <summary>
        /// Always null here; Android returns the sticky broadcast currently matching the filter, if
        /// there is one.
        /// </summary>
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

        int _theme;
        /// <summary>
        /// The id is only stored here; on Android it sets the theme for views inflated afterwards.
        /// </summary>
        public virtual void SetTheme(int resid) => _theme = resid;
    }

    [Flags]
    public enum ActivityFlags
    {
        FromBackground = 0x4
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
        public Intent(string action, Android.Net.Uri uri) : this(action) => _data = uri;

        public Intent(Intent o)
        {
            Action = o.Action;
            _data = o._data;
            Component = o.Component;
            _package = o._package;
            foreach (var e in o._extras) _extras[e.Key] = e.Value;
            _categories.AddRange(o._categories);
        }

        public string Action { get; }
        public ComponentName Component { get; private set; }
        readonly Android.Net.Uri _data;
        string _package;
        readonly List<string> _categories = new();

        public Intent SetComponent(ComponentName component) { Component = component; return this; }
        public Intent SetPackage(string packageName) { _package = packageName; return this; }
        public Intent AddCategory(string category) { _categories.Add(category); return this; }

        public Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable[] value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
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

        /// <summary>
        /// Categories and package are left out here; Android's Intent.ToString shows them as cat=
        /// and pkg=.
        /// </summary>
        public override string ToString() =>
            $"Intent {{ act={Action}{(_data != null ? " dat=" + _data : "")}{(Component != null ? " cmp=" + Component : "")}{(_extras.Count > 0 ? " (has extras)" : "")} }}";
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> _actions = new();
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
        /// <summary>
        /// Gives package/class here; Android's ToString gives ComponentInfo{package/class}, and
        /// only FlattenToString gives the bare form.
        /// </summary>
        public override string ToString() => PackageName + "/" + ClassName;
    }

    /// <summary>
    /// Empty here; Xamarin's DialogClickEventArgs carries Which, the button that was pressed.
    /// </summary>
    public class DialogClickEventArgs : EventArgs { }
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
