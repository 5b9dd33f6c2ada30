// Stand-in for java.util.Arrays (CopyOfRange) and the java.nio namespace.
namespace Java.Util
{
    public class Arrays : Java.Lang.Object
    {
        public static byte[] CopyOfRange(byte[] original, int from, int to)
        {
            if (from > to) throw new Java.Lang.IllegalArgumentException(from + " > " + to);
            // Android throws ArrayIndexOutOfBoundsException here; this throws .NET's
            // IndexOutOfRangeException.
            if (from < 0 || from > original.Length) throw new IndexOutOfRangeException("Array index out of range: " + from);
            var copy = new byte[to - from];
            System.Array.Copy(original, from, copy, 0, Math.Min(original.Length - from, copy.Length));
            return copy;
        }
    }
}

namespace Java.Nio
{
    public abstract class Buffer : Java.Lang.Object { }
}
