// Stand-in for the Java peers the device code uses: java.util.UUID, java.lang.SecurityException, java.io.InputStream,
// java.net.InetAddress and UnknownHostException, android.os.ParcelUuid and Xamarin's InputStreamInvoker (a Stream over
// a Java InputStream).
using System.Net;
using System.Net.Sockets;

namespace Java.Util
{
    /// <summary>Value-equal; ToString is the canonical lower-case 8-4-4-4-12 text, as Java's.</summary>
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid _value;
        UUID(Guid value) => _value = value;

        public static UUID FromString(string name) =>
            Guid.TryParseExact(name, "D", out var g) ? new UUID(g) : throw new Java.Lang.IllegalArgumentException("Invalid UUID string: " + name);

        public override bool Equals(object obj) => obj is UUID u && u._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value.ToString("D");
    }
}

namespace Java.Lang
{
    public class SecurityException : RuntimeException
    {
        public SecurityException(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public abstract class InputStream : Java.Lang.Object
    {
        /// <summary>Bytes readable now without blocking.</summary>
        public abstract int Available();

        /// <summary>Blocks until at least one byte is read; -1 at end of stream.</summary>
        public abstract int Read(byte[] buffer, int offset, int count);
    }

    /// <summary>The input side of a connected socket (what a Bluetooth socket hands out).</summary>
    sealed class SocketInputStream : InputStream
    {
        readonly Socket _socket;
        internal SocketInputStream(Socket socket) => _socket = socket;

        public override int Available()
        {
            try { return _socket.Available; }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { throw new IOException("socket closed"); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                var n = _socket.Receive(buffer, offset, count, SocketFlags.None);
                // A zero count gives -1 here, since Receive then returns 0; Java's read returns 0
                // when asked for no bytes.
                return n == 0 ? -1 : n;
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { throw new IOException("bt socket closed, read return: -1"); }
        }
    }
}

namespace Android.Runtime
{
    /// <summary>A .NET Stream reading a Java InputStream; Java I/O errors surface as System.IO.IOException.</summary>
    public class InputStreamInvoker : Stream
    {
        public InputStreamInvoker(Java.IO.InputStream stream) => BaseInputStream = stream;

        public Java.IO.InputStream BaseInputStream { get; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                var n = BaseInputStream.Read(buffer, offset, count);
                return n < 0 ? 0 : n;
            }
            catch (Java.IO.IOException e) { throw new IOException(e.Message, e); }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace Java.Net
{
    public class InetAddress : Java.Lang.Object
    {
        readonly IPAddress _address;
        InetAddress(IPAddress address) => _address = address;

        /// <summary>Literal addresses only: this phone resolves no names (nothing but 127.0.0.1 is reached).</summary>
        public static InetAddress GetByName(string host) =>
            IPAddress.TryParse(host, out var a) ? new InetAddress(a) : throw new UnknownHostException("Unable to resolve host \"" + host + "\"");

        /// <summary>
        /// An IPv6 address comes out in .NET's compressed form, such as "::1", while Java's
        /// getHostAddress writes every group, as "0:0:0:0:0:0:0:1".
        /// </summary>
        public string HostAddress => _address.ToString();
    }

    public class UnknownHostException : Java.IO.IOException
    {
        public UnknownHostException(string message) : base(message) { }
    }
}

namespace Android.OS
{
    public sealed class ParcelUuid : Java.Lang.Object, IParcelable
    {
        public ParcelUuid(Java.Util.UUID uuid) => Uuid = uuid;
        public Java.Util.UUID Uuid { get; }
        public override bool Equals(object obj) => obj is ParcelUuid p && p.Uuid.Equals(Uuid);
        public override int GetHashCode() => Uuid.GetHashCode();
        public override string ToString() => Uuid.ToString();
    }
}
