// Stand-in for Android.Util.Log and IAttributeSet: each log call prints one line through Phone.Output.
using Android.Scene;

namespace Android.Util
{
    public static class Log
    {
        static int Write(char level, string tag, string msg)
        {
            var line = $"{level}/{tag}: {msg}";
            Phone.Output(line);
            return line.Length;
        }

        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);
    }

    public interface IAttributeSet : Android.Runtime.IJavaObject { }
}
