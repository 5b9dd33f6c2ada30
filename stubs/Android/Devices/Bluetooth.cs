// Stand-in for Android.Bluetooth (classic side): the adapter, remote devices and RFCOMM sockets. Devices in range
// and the adapter state come from the scene (Android.Scene.Phone.Bluetooth); sockets reach the printer's TCP ports.
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Scene;
using Java.Util;

namespace Android.Bluetooth
{
    public enum Bond { None = 10, Bonding = 11, Bonded = 12 }

    public enum BluetoothTransports { Le = 2 }

    public enum ProfileType { Gatt = 7 }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;

        /// <summary>The GATT link state to the device (the GATT client itself does not answer this, as on Android).</summary>
        public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile) =>
            BluetoothGatt.ConnectedTo(device.Address) ? ProfileState.Connected : ProfileState.Disconnected;
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        static readonly Regex Address = new("^([0-9A-F]{2}:){5}[0-9A-F]{2}$");
        volatile bool _discovering;

        BluetoothAdapter() { }

        public static BluetoothAdapter DefaultAdapter { get; } = new();

        /// <summary>Only upper-case "AA:BB:CC:DD:EE:FF" is valid, as on Android.</summary>
        public static bool CheckBluetoothAddress(string address) => address != null && Address.IsMatch(address);

        public BluetoothDevice GetRemoteDevice(string address) =>
            CheckBluetoothAddress(address) ? new BluetoothDevice(address) : throw new Java.Lang.IllegalArgumentException(address + " is not a valid Bluetooth address");

        public bool IsEnabled => Phone.Bluetooth.Enabled;

        public bool Enable()
        {
            // From API 31 turning the radio on needs the connect permission, as on Android.
            if (Phone.SdkInt >= 31 && !Phone.IsGranted("android.permission.BLUETOOTH_CONNECT"))
                throw new Java.Lang.SecurityException("Need android.permission.BLUETOOTH_CONNECT permission");
            Phone.Bluetooth.Enabled = true;
            return true;
        }

        public bool IsDiscovering => _discovering;

        public Android.Bluetooth.LE.BluetoothLeScanner BluetoothLeScanner => IsEnabled ? LE.BluetoothLeScanner.Instance : null;

        /// <summary>Sends ACTION_FOUND for each classic device in range, then DISCOVERY_FINISHED.</summary>
        public bool StartDiscovery()
        {
            if (!IsEnabled) return false;
            _discovering = true;
            // The devices in range answer the inquiry at once, so a later cancel does not lose them.
            foreach (var d in Phone.Bluetooth.InRange.Where(d => d.Classic))
                Phone.SendBroadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, new BluetoothDevice(d.Address)));
            Phone.Post(() => _discovering = false);
            Phone.SendBroadcast(new Intent(ActionDiscoveryFinished));
            return true;
        }

        public bool CancelDiscovery()
        {
            _discovering = false;
            return IsEnabled;
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object, IParcelable
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ActionUuid = "android.bluetooth.device.action.UUID";
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraUuid = "android.bluetooth.device.extra.UUID";
        public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";

        internal BluetoothDevice(string address) => Address = address;

        public string Address { get; }
        public string Name => Phone.Bluetooth.Find(Address)?.Name;

        /// <summary>The scene's printers are paired with this phone, but for one that takes no pairing.</summary>
        public Bond BondState => Phone.Bluetooth.Find(Address) is { Pairs: true } ? Bond.Bonded : Bond.None;

        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new(this, uuid, true);
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid) => new(this, uuid, false);

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback) =>
            new(this, callback);

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport) =>
            new(this, callback);

        /// <summary>Sends the UUID broadcast with the services the device offers (none when out of reach).</summary>
        public bool FetchUuidsWithSdp()
        {
            if (!Phone.Bluetooth.Enabled) return false;
            var d = Phone.Bluetooth.Find(Address);
            var uuids = d is { Classic: true }
                ? new IParcelable[] { new ParcelUuid(Phone.Bluetooth.PrintingUuid), new ParcelUuid(Phone.Bluetooth.StatusUuid) }
                : null;
            var intent = new Intent(ActionUuid).PutExtra(ExtraDevice, this);
            if (uuids != null) intent.PutExtra(ExtraUuid, uuids);
            Phone.SendBroadcast(intent);
            return true;
        }

        public override string ToString() => Address;
    }

    /// <summary>
    /// An RFCOMM socket: the SPP service reaches the printing port, the status service the status port. A secure one
    /// fails to connect to a printer that takes no pairing.
    /// </summary>
    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly UUID _uuid;
        readonly bool _secure;
        readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        internal BluetoothSocket(BluetoothDevice device, UUID uuid, bool secure)
        {
            RemoteDevice = device;
            _uuid = uuid;
            _secure = secure;
        }

        public BluetoothDevice RemoteDevice { get; }
        public Stream InputStream { get; private set; }
        public Stream OutputStream { get; private set; }

        public void Connect()
        {
            var d = Phone.Bluetooth.Enabled ? Phone.Bluetooth.Find(RemoteDevice.Address) : null;
            if (d is not { Classic: true } || (_secure && !d.Pairs)) throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            var port = _uuid.Equals(Phone.Bluetooth.StatusUuid) ? d.StatusPort : _uuid.Equals(Phone.Bluetooth.PrintingUuid) ? d.PrintingPort : 0;
            if (port == 0) throw new Java.IO.IOException("Service discovery failed");
            try
            {
                _socket.Connect(IPAddress.Loopback, port);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            }
            InputStream = new InputStreamInvoker(new Java.IO.SocketInputStream(_socket));
            OutputStream = new NetworkStream(_socket, false);
        }

        public void Close() => _socket.Close();
    }
}
