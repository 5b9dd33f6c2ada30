// Stand-in for the Java runtime's java.lang peers (Java.Lang.Object, Throwable and the runtime exceptions, Class,
// String, JavaSystem), Java.Lang.Reflect.Method and Java.IO.IOException.
using System.Reflection;
using System.Text;

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
        static long _next;
        /// <summary>
        /// A running counter, not a JNI reference as on Android.
        /// </summary>
        public IntPtr Handle { get; private set; } = new IntPtr(Interlocked.Increment(ref _next));
        public Class Class => Class.FromType(GetType());

        public void Dispose()
        {
            if (Handle == IntPtr.Zero) return;
            Dispose(true);
            Handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
    }

    public class Exception : Throwable
    {
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public class UnsupportedOperationException : RuntimeException
    {
        public UnsupportedOperationException(string message) : base(message) { }
    }

    public sealed class Class : Object
    {
        static readonly Dictionary<Type, Class> Classes = new();
        readonly Type _type;
        Class(Type type) => _type = type;

        public static Class FromType(Type type)
        {
            lock (Classes)
                return Classes.TryGetValue(type, out var c) ? c : Classes[type] = new Class(type);
        }

        // Java names are camelCase; the peer's .NET method carries the PascalCase name (public or not). As in Java, a
        // missing method throws (NoSuchMethodException).
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            var count = parameterTypes?.Length ?? 0;
            var pascal = char.ToUpperInvariant(name[0]) + name.Substring(1);
            for (var t = _type; t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(x => (x.Name == name || x.Name == pascal) && x.GetParameters().Length == count);
                if (m != null) return new Reflect.Method(m);
            }
            throw new Exception($"NoSuchMethodException: {_type.FullName}.{name}");
        }
    }

    public sealed class String : Object
    {
        readonly string _value;
        public String(byte[] bytes) => _value = Encoding.UTF8.GetString(bytes);
        public override string ToString() => _value;
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Object
    {
        readonly MethodInfo _method;
        internal Method(MethodInfo method) => _method = method;

        public Object Invoke(Object receiver, params Object[] args)
        {
            try
            {
                // A return value that is not a Java.Lang.Object, such as a bool, comes back as
                // null, where Java boxes it.
                return _method.Invoke(_method.IsStatic ? null : receiver, args ?? System.Array.Empty<object>()) as Object;
            }
            catch (TargetInvocationException e)
            {
                // Java wraps the thrown exception in InvocationTargetException; here its message
                // and cause are rethrown as Java.Lang.Exception.
                throw new Exception(e.InnerException?.Message ?? e.Message, e.InnerException);
            }
            catch (System.Exception e) when (e is ArgumentException or TargetException)
            {
                throw new IllegalArgumentException(e.Message);
            }
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }
}
