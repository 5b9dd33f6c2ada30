// Stand-in for Android.OS: Looper/Handler on the phone's main thread, Bundle, Build.VERSION, parcel and binder peers.
using Android.Scene;

namespace Android.OS
{
    public interface IParcelable : Android.Runtime.IJavaObject { }

    public interface IBinder : Android.Runtime.IJavaObject { }

    public sealed class Binder : Java.Lang.Object, IBinder { }

    public sealed class Looper : Java.Lang.Object
    {
        internal Looper() { }
        public static Looper MainLooper => Phone.MainLooper;
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;
        public Handler(Looper looper) => _looper = looper;

        public bool Post(Action action)
        {
            Phone.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            _ = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMillis))).ContinueWith(_ => Phone.Post(action));
            return true;
        }
    }

    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        readonly Dictionary<string, object> _values = new();
        public Bundle() { }
        public void PutString(string key, string value) => _values[key] = value;
        public string GetString(string key) => _values.TryGetValue(key, out var v) ? v as string : null;
        public override string ToString() => "Bundle[{" + string.Join(", ", _values.Select(x => $"{x.Key}={x.Value}")) + "}]";
    }

    public enum BuildVersionCodes
    {
        Base = 1, HoneycombMr1 = 12, IceCreamSandwich = 14, JellyBeanMr2 = 18, Kitkat = 19, Lollipop = 21, M = 23,
        N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34
    }

    public class Build : Java.Lang.Object
    {
        public class VERSION : Java.Lang.Object
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Phone.SdkInt;
        }
    }

    public class Environment : Java.Lang.Object { }
}
