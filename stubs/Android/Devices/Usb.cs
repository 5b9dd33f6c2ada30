// Stand-in for Android.Hardware.Usb: attached devices come from the scene (Android.Scene.Phone.Usb). A printer has
// interface 0 with one bulk OUT and one bulk IN endpoint, both carried over a TCP connection to its printing port;
// the class request GET_DEVICE_ID answers its IEEE 1284 device ID (2-byte big-endian length, then the text).
using System.Net;
using System.Net.Sockets;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Scene;

namespace Android.Hardware.Usb
{
    public enum UsbAddressing { Out = 0, XferBulk = 2, In = 128 }

    public sealed class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";
        public const string ExtraPermissionGranted = "permission";

        public IDictionary<string, UsbDevice> DeviceList => Phone.Usb.Attached.ToDictionary(d => d.DeviceName);

        public bool HasPermission(UsbDevice device) => device.Permitted;

        /// <summary>Asks the user (a phone dialog) unless already allowed; the answer goes out as the intent's broadcast.</summary>
        public void RequestPermission(UsbDevice device, PendingIntent pi)
        {
            void Reply() => pi.Send(Application.Context, Result.Ok,
                new Intent().PutExtra(ExtraDevice, device).PutExtra(ExtraPermissionGranted, device.Permitted));
            if (device.Permitted) Reply();
            else
                Phone.ShowDialog("USB", $"Allow the app to access {device.DeviceName}?", new[] { "Allow", "Deny" }, answer =>
                {
                    device.Permitted = answer == "Allow";
                    Reply();
                });
        }

        public UsbDeviceConnection OpenDevice(UsbDevice device)
        {
            if (!device.Permitted) throw new Java.Lang.SecurityException("User has not given permission to device " + device.DeviceName);
            return Phone.Usb.Attached.Contains(device) ? new UsbDeviceConnection(device) : null;
        }
    }

    public sealed class UsbDevice : Java.Lang.Object, IParcelable
    {
        readonly UsbInterface _interface = new();

        internal UsbDevice(string name, int vendorId, int productId, string deviceId, int printingPort)
        {
            DeviceName = name;
            VendorId = vendorId;
            ProductId = productId;
            DeviceId = deviceId;
            PrintingPort = printingPort;
        }

        public string DeviceName { get; }
        public int VendorId { get; }
        public int ProductId { get; }
        internal string DeviceId { get; }
        internal int PrintingPort { get; }
        internal volatile bool Permitted;

        public UsbInterface GetInterface(int index) => index == 0 ? _interface : throw new ArgumentOutOfRangeException(nameof(index));

        public override string ToString() => $"UsbDevice[mName={DeviceName},mVendorId={VendorId},mProductId={ProductId}]";
    }

    public sealed class UsbInterface : Java.Lang.Object
    {
        readonly UsbEndpoint[] _endpoints = { new(UsbAddressing.Out), new(UsbAddressing.In) };
        public int EndpointCount => _endpoints.Length;
        public UsbEndpoint GetEndpoint(int index) => _endpoints[index];
    }

    public sealed class UsbEndpoint : Java.Lang.Object
    {
        internal UsbEndpoint(UsbAddressing direction) => Direction = direction;
        public UsbAddressing Direction { get; }
        public UsbAddressing Type => UsbAddressing.XferBulk;
    }

    public sealed class UsbDeviceConnection : Java.Lang.Object
    {
        readonly UsbDevice _device;
        readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        bool _claimed;

        internal UsbDeviceConnection(UsbDevice device)
        {
            _device = device;
            // A failed connect still yields a connection object, and only ClaimInterface then
            // reports false; Android's openDevice gives null when the device cannot be opened.
            try { _socket.Connect(IPAddress.Loopback, device.PrintingPort); }
            catch (SocketException) { _socket.Close(); }
            Phone.Usb.Opened(device, _socket);
        }

        /// <summary>
        /// The interface and force flag are ignored; claiming succeeds only while the socket is
        /// connected.
        /// </summary>
        public bool ClaimInterface(UsbInterface intf, bool force) => _claimed = _socket.Connected;

        public bool ReleaseInterface(UsbInterface intf)
        {
            var was = _claimed;
            _claimed = false;
            return was && _socket.Connected;
        }

        public void Close() => _socket.Close();

        /// <summary>Only GET_DEVICE_ID (class, device-to-host 0xA1, request 0) is answered; others stall (-1).</summary>
        public int ControlTransfer(UsbAddressing requestType, int request, int value, int index, byte[] buffer, int length, int timeout)
        {
            // Value, index and timeout are ignored; any other request fails as a stall.
            if ((int)requestType != 0xA1 || request != 0) return -1;
            var text = Encoding.UTF8.GetBytes(_device.DeviceId);
            var reply = new byte[text.Length + 2];
            reply[0] = (byte)(reply.Length >> 8);
            reply[1] = (byte)reply.Length;
            text.CopyTo(reply, 2);
            var n = Math.Min(length, reply.Length);
            Array.Copy(reply, buffer, n);
            return n;
        }

        /// <summary>OUT writes to the printer; IN waits up to the timeout for its bytes. -1 on timeout or error.</summary>
        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout)
        {
            try
            {
                // An OUT transfer ignores the timeout here and blocks until the socket takes the
                // bytes, where Android gives up once the timeout passes.
                if (endpoint.Direction == UsbAddressing.Out) return _socket.Send(buffer, 0, length, SocketFlags.None);
                if (!_socket.Poll(timeout <= 0 ? -1 : timeout * 1000, SelectMode.SelectRead)) return -1;
                var n = _socket.Receive(buffer, 0, length, SocketFlags.None);
                return n > 0 ? n : -1;
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return -1; }
        }
    }
}
