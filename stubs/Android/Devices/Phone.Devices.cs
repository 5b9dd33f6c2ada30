// Stand-in host side (scene) for the phone's devices: Bluetooth radio and printers in range, USB cable, NFC taps,
// Wi-Fi state. Registers the "bluetooth", "usb" and "wifi" system services.
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Android.Bluetooth;
using Android.Content;
using Android.Hardware.Usb;
using Android.Net.Wifi;
using Android.Nfc;
using Android.OS;
using Java.Util;

namespace Android.Scene;

public static partial class Phone
{
    static readonly bool DeviceServicesRegistered = RegisterDeviceServices();

    static bool RegisterDeviceServices()
    {
        BluetoothManager bluetooth = new();
        UsbManager usb = new();
        WifiManager wifi = new();
        lock (SystemServices)
        {
            SystemServices["bluetooth"] = () => bluetooth;
            SystemServices["usb"] = () => usb;
            SystemServices["wifi"] = () => wifi;
        }
        return true;
    }

    internal static bool WifiEnabled { get; set; } = true;

    /// <summary>
    /// A printer reachable over Bluetooth: classic RFCOMM and/or LE, reaching the printer's TCP ports. One that takes no
    /// pairing (Pairs false) is not bonded and refuses secure RFCOMM links, taking insecure ones only.
    /// </summary>
    internal sealed record BluetoothPrinter(string Address, string Name, int PrintingPort, int StatusPort, bool Classic, bool Le, bool Pairs);

    public static class Bluetooth
    {
        static readonly List<BluetoothPrinter> Devices = new();

        /// <summary>The radio; BluetoothAdapter.Enable() turns it on.</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>Puts a printer in range (replacing one with the same address).</summary>
        public static void Add(string address, string name, int printingPort, int statusPort, bool classic = true, bool le = true, bool pairs = true)
        {
            lock (Devices)
            {
                Devices.RemoveAll(d => d.Address == address);
                Devices.Add(new BluetoothPrinter(address, name, printingPort, statusPort, classic, le, pairs));
            }
        }

        public static void Remove(string address)
        {
            lock (Devices) Devices.RemoveAll(d => d.Address == address);
        }

        internal static IReadOnlyList<BluetoothPrinter> InRange { get { lock (Devices) return Devices.ToList(); } }

        internal static BluetoothPrinter Find(string address) => InRange.FirstOrDefault(d => d.Address == address);

        // The printer's services: SPP reaches the printing port, the status service the status port.
        internal static readonly UUID PrintingUuid = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
        internal static readonly UUID StatusUuid = UUID.FromString("aeb33570-0b7b-11e3-8ffd-0800200c9a66");

        // The printer's LE advertisement and its GATT service: data to/from the printing and the JSON status channel.
        internal static readonly (UUID Advertised, UUID Service, UUID PrintingFrom, UUID PrintingTo, UUID StatusFrom, UUID StatusTo) Le = (
            UUID.FromString("0000fe79-0000-1000-8000-00805f9b34fb"), UUID.FromString("38eb4a80-c570-11e3-9507-0002a5d5c51b"),
            UUID.FromString("38eb4a81-c570-11e3-9507-0002a5d5c51b"), UUID.FromString("38eb4a82-c570-11e3-9507-0002a5d5c51b"),
            UUID.FromString("38eb4a83-c570-11e3-9507-0002a5d5c51b"), UUID.FromString("38eb4a84-c570-11e3-9507-0002a5d5c51b"));
    }

    public static class Usb
    {
        static readonly List<UsbDevice> Devices = new();
        static readonly List<(UsbDevice Device, Socket Socket)> Connections = new();

        /// <summary>
        /// Plugs a device in: the attached broadcast goes out, then the attach intent goes to the activity whose
        /// manifest filter takes it and whose device filter lists the device (when that component is enabled), as
        /// Android does.
        /// </summary>
        public static UsbDevice Plug(string deviceName, int productId, string deviceIdString, int printingPort, int vendorId = 0x0A5F)
        {
            var device = new UsbDevice(deviceName, vendorId, productId, deviceIdString, printingPort);
            lock (Devices) Devices.Add(device);
            Phone.SendBroadcast(new Intent(UsbManager.ActionUsbDeviceAttached).PutExtra(UsbManager.ExtraDevice, device));
            Deliver(new Intent(UsbManager.ActionUsbDeviceAttached).PutExtra(UsbManager.ExtraDevice, device));
            return device;
        }

        /// <summary>Unplugs the device: its open connections break and the detached broadcast goes out.</summary>
        public static void Unplug(string deviceName)
        {
            UsbDevice device;
            lock (Devices)
            {
                device = Devices.FirstOrDefault(d => d.DeviceName == deviceName);
                if (device == null) return;
                Devices.Remove(device);
            }
            lock (Connections)
            {
                foreach (var c in Connections.Where(c => c.Device == device)) c.Socket.Close();
                Connections.RemoveAll(c => c.Device == device);
            }
            Phone.SendBroadcast(new Intent(UsbManager.ActionUsbDeviceDetached).PutExtra(UsbManager.ExtraDevice, device));
        }

        // The component's device filter (its USB_DEVICE_ATTACHED meta-data, an @xml resource beside the manifest)
        // lists the device when one usb-device entry matches it; an attribute left out matches any value.
        internal static bool Filters(XElement component, UsbDevice device) =>
            component.Elements("meta-data").Where(m => (string)m.Attribute(A + "name") == UsbManager.ActionUsbDeviceAttached)
                     .SelectMany(m => XElement.Load(Path.Combine(Path.GetDirectoryName(Manifest), "Resources",
                                                                 ((string)m.Attribute(A + "resource")).TrimStart('@') + ".xml")).Elements("usb-device"))
                     .Any(f => f.Attributes().All(a => a.Name.LocalName switch
                     {
                         "vendor-id" => int.Parse(a.Value) == device?.VendorId,
                         "product-id" => int.Parse(a.Value) == device?.ProductId,
                         _ => false
                     }));

        internal static IReadOnlyList<UsbDevice> Attached { get { lock (Devices) return Devices.ToList(); } }

        internal static void Opened(UsbDevice device, Socket socket)
        {
            lock (Connections) Connections.Add((device, socket));
        }
    }

    public static class Nfc
    {
        /// <summary>
        /// Taps a tag holding one NDEF record whose payload is the URL: the reader-mode callback gets it, or else
        /// an NDEF_DISCOVERED intent goes to the app.
        /// </summary>
        public static void TapTag(string url)
        {
            var message = Message(url);
            var adapter = NfcAdapter.GetDefaultAdapter(Android.App.Application.Context);
            if (adapter == null) return;
            if (adapter.ReaderMode is { } reader)
                new Thread(() => reader.Callback.OnTagDiscovered(new Tag(message))) { IsBackground = true, Name = "nfc" }.Start();
            else
                Deliver(new Intent(NfcAdapter.ActionNdefDiscovered, Android.Net.Uri.Parse(url))
                    .PutExtra(NfcAdapter.ExtraNdefMessages, new IParcelable[] { message }));
        }

        /// <summary>The message a tag carrying the URL holds: one record whose payload is the URL (UTF-8).</summary>
        public static NdefMessage Message(string url) => new(new[] { new NdefRecord(Encoding.UTF8.GetBytes(url)) });
    }
}
