// Stand-in for Android.Content.PM: PackageManager (component states checked against the app's AndroidManifest.xml) and its enums.
using Android.Scene;

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureBluetoothLe = "android.hardware.bluetooth_le";
        readonly Dictionary<ComponentName, ComponentEnabledState> _states = new();
        internal PackageManager() { }

        public bool HasSystemFeature(string name) => Phone.Features.Contains(name);

        public ComponentEnabledState GetComponentEnabledSetting(ComponentName componentName)
        {
            Check(componentName);
            lock (_states) return _states.TryGetValue(componentName, out var s) ? s : ComponentEnabledState.Default;
        }

        /// <summary>
        /// Flags are ignored here; on Android, leaving out DontKillApp stops the app when the state
        /// changes.
        /// </summary>
        public void SetComponentEnabledSetting(ComponentName componentName, ComponentEnabledState newState, ComponentEnableOption flags)
        {
            Check(componentName);
            lock (_states) _states[componentName] = newState;
        }

        internal void Reset() { lock (_states) _states.Clear(); }

        static void Check(ComponentName c)
        {
            if (!Phone.Declares(c)) throw new Java.Lang.IllegalArgumentException($"Component class {c.ClassName} does not exist in {c.PackageName}");
        }
    }

    public enum ComponentEnabledState { Default = 0, Enabled = 1, Disabled = 2, DisabledUser = 3 }

    [Flags]
    public enum ComponentEnableOption { DontKillApp = 1 }

    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800
    }

    public enum LaunchMode { SingleTask = 2, SingleInstance = 3 }

    public enum ScreenOrientation { Portrait = 1 }
}
