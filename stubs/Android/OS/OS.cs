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

        /// <summary>
        /// Ignores the looper: every post goes to the phone's main thread, unlike Android's
        /// per-looper queue.
        /// </summary>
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
        public override string ToString() => "Bundle[{" + string.Join(", ", _values.Select(x => $"{x.Key}={x.Value}")) + "}]";
    }

    public enum BuildVersionCodes
    {
        /// <summary>
        /// Only two of Android's many version codes.
        /// </summary>
        HoneycombMr1 = 12, S = 31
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
