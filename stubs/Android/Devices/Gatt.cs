// Stand-in for the Android GATT client. The printer's LE service carries two channels: writes to the printing
// characteristic go to its printing port, writes to the JSON status one to its status port; bytes coming back arrive
// as notifications on the matching "from printer" characteristic, in chunks of at most MTU - 3 bytes. Callbacks run
// on one callback thread per GATT, after the call that caused them has returned.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Android.Runtime;
using Android.Scene;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>
    /// Only Success is named in this stub, unlike Android's GattStatus, which also names failure
    /// codes, so other statuses are cast from plain integers here.
    /// </summary>
    public enum GattStatus { Success = 0 }

    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2 }

    public enum GattConnectionPriority { Balanced = 0 }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status) { }
        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status) { }
    }

    public sealed class BluetoothGattService : Java.Lang.Object
    {
        readonly BluetoothGattCharacteristic[] _characteristics;

        internal BluetoothGattService(UUID uuid, params BluetoothGattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            _characteristics = characteristics;
        }

        public UUID Uuid { get; }
        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) => _characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
    }

    public sealed class BluetoothGattCharacteristic : Java.Lang.Object
    {
        readonly BluetoothGattDescriptor[] _descriptors;
        byte[] _value = System.Array.Empty<byte>();

        internal BluetoothGattCharacteristic(UUID uuid, params BluetoothGattDescriptor[] descriptors)
        {
            Uuid = uuid;
            _descriptors = descriptors;
        }

        public UUID Uuid { get; }
        public bool SetValue(byte[] value) { _value = value; return true; }
        public byte[] GetValue() => _value;
        public BluetoothGattDescriptor GetDescriptor(UUID uuid) => _descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
    }

    public sealed class BluetoothGattDescriptor : Java.Lang.Object
    {
        internal BluetoothGattDescriptor(UUID uuid) => Uuid = uuid;

        public static IList<byte> EnableIndicationValue => new byte[] { 2, 0 };
        public UUID Uuid { get; }
        internal byte[] Value { get; private set; }
        public bool SetValue(byte[] value) { Value = value; return true; }
    }

    public sealed class BluetoothGatt : Java.Lang.Object
    {
        const int DeviceMaxMtu = 247;
        static readonly UUID Cccd = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        static readonly ConcurrentDictionary<BluetoothGatt, bool> Clients = new();
        readonly BluetoothGattCallback _callback;
        readonly BlockingCollection<Action> _callbacks = new();
        readonly Dictionary<UUID, (Socket Socket, BluetoothGattCharacteristic From)> _channels = new();
        readonly HashSet<UUID> _notifying = new();
        readonly BluetoothGattService _service;
        volatile bool _connected, _discovered, _stopped;
        volatile int _mtu = 23;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            _callback = callback;
            BluetoothGattCharacteristic From(UUID u) => new(u, new BluetoothGattDescriptor(Cccd));
            var b = Phone.Bluetooth.Le;
            _service = new BluetoothGattService(b.Service, From(b.PrintingFrom), new(b.PrintingTo), From(b.StatusFrom), new(b.StatusTo));
            Clients[this] = true;
            new Thread(Callbacks) { IsBackground = true, Name = "gatt callbacks" }.Start();
            Queue(Open);
        }

        public BluetoothDevice Device { get; }

        /// <summary>As on Android, the GATT client does not answer this: BluetoothManager.GetConnectionState does.</summary>
        public ProfileState GetConnectionState(BluetoothDevice device) =>
            throw new Java.Lang.UnsupportedOperationException("Use BluetoothManager#getConnectionState instead.");

        internal static bool ConnectedTo(string address) => Clients.Keys.Any(g => g._connected && g.Device.Address == address);

        public bool DiscoverServices()
        {
            if (!_connected) return false;
            Queue(() =>
            {
                _discovered = true;
                _callback.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        public BluetoothGattService GetService(UUID uuid) => _discovered && _service.Uuid.Equals(uuid) ? _service : null;

        public bool RequestMtu(int mtu)
        {
            if (!_connected) return false;
            Queue(() =>
            {
                _mtu = Math.Min(mtu, DeviceMaxMtu);
                _callback.OnMtuChanged(this, _mtu, GattStatus.Success);
            });
            return true;
        }

        /// <summary>
        /// The priority is ignored and the link does not change; the result only says whether the
        /// client is connected, whereas Android asks the controller for new connection parameters.
        /// </summary>
        public bool RequestConnectionPriority(GattConnectionPriority priority) => _connected;

        // Hidden (reached by reflection as "refresh"): drops the cached services, so they are discovered again.
        bool Refresh()
        {
            _discovered = false;
            return true;
        }

        /// <summary>
        /// The descriptor's value goes nowhere here, and notifications depend only on
        /// SetCharacteristicNotification; on Android the peripheral notifies only after the CCCD
        /// write enables it.
        /// </summary>
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            if (!_connected) return false;
            Queue(() => _callback.OnDescriptorWrite(this, descriptor, GattStatus.Success));
            return true;
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            lock (_notifying)
                if (enable) _notifying.Add(characteristic.Uuid);
                else _notifying.Remove(characteristic.Uuid);
            return true;
        }

        /// <summary>Sends the characteristic's value to the printer port behind it.</summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            // Unlike Android, which returns false while an earlier GATT request is still pending,
            // any number of writes can be queued here, and the characteristic's write properties
            // are not checked.
            if (!_connected || !_channels.TryGetValue(characteristic.Uuid, out var channel)) return false;
            var data = characteristic.GetValue();
            Queue(() =>
            {
                try
                {
                    channel.Socket.Send(data);
                    _callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException)
                {
                    Lost();
                }
            });
            return true;
        }

        public void Disconnect()
        {
            _stopped = true;
            Queue(() =>
            {
                if (!_connected) return;
                Drop();
                _callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
            });
        }

        /// <summary>Releases the client: the link goes down and no more callbacks come.</summary>
        public void Close()
        {
            _stopped = true;
            Clients.TryRemove(this, out _);
            Drop();
            _callbacks.CompleteAdding();
        }

        /// <summary>As Android, an exception escaping a callback is logged and the next callback still runs.</summary>
        void Callbacks()
        {
            foreach (var callback in _callbacks.GetConsumingEnumerable())
                try { callback(); }
                catch (Exception e) { Android.Util.Log.Warn("BluetoothGatt", "Unhandled exception in callback: " + e); }
        }

        void Queue(Action callback)
        {
            try { _callbacks.Add(callback); }
            catch (InvalidOperationException) { } // closed: no more callbacks
        }

        /// <summary>
        /// A direct connection waits (up to 30 s, as Android) for the printer to be in range and online, then opens both
        /// channels; past that it fails as GATT_ERROR (133). Disconnect or Close gives up waiting.
        /// </summary>
        void Open()
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!_stopped)
            {
                var d = Phone.Bluetooth.Enabled ? Phone.Bluetooth.Find(Device.Address) : null;
                if (d is { Le: true } && TryOpen(d)) break;
                if (DateTime.UtcNow >= deadline)
                {
                    _callback.OnConnectionStateChange(this, (GattStatus)133, ProfileState.Disconnected);
                    return;
                }
                Thread.Sleep(100);
            }
            if (_stopped) { Drop(); return; }
            _connected = true;
            foreach (var c in _channels.Values)
                new Thread(() => Receive(c.Socket, c.From)) { IsBackground = true, Name = "gatt notify" }.Start();
            _callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
        }

        bool TryOpen(Phone.BluetoothPrinter d)
        {
            var b = Phone.Bluetooth.Le;
            try
            {
                lock (_channels)
                {
                    _channels[b.PrintingTo] = (Connect(d.PrintingPort), _service.GetCharacteristic(b.PrintingFrom));
                    _channels[b.StatusTo] = (Connect(d.StatusPort), _service.GetCharacteristic(b.StatusFrom));
                }
                return true;
            }
            catch (SocketException)
            {
                Drop();
                return false;
            }
        }

        static Socket Connect(int port)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try { s.Connect(IPAddress.Loopback, port); }
            catch (SocketException) { s.Dispose(); throw; }
            return s;
        }

        /// <summary>Printer bytes become notifications of at most MTU - 3 bytes (dropped unless enabled).</summary>
        void Receive(Socket socket, BluetoothGattCharacteristic from)
        {
            var buffer = new byte[DeviceMaxMtu];
            try
            {
                int n;
                while ((n = socket.Receive(buffer, 0, _mtu - 3, SocketFlags.None)) > 0)
                {
                    var chunk = buffer[..n];
                    bool notify;
                    lock (_notifying) notify = _notifying.Contains(from.Uuid);
                    if (notify)
                        Queue(() =>
                        {
                            from.SetValue(chunk);
                            _callback.OnCharacteristicChanged(this, from);
                        });
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            Queue(Lost);
        }

        /// <summary>The printer went away: the link drops with a supervision timeout (8).</summary>
        void Lost()
        {
            if (!_connected) return;
            Drop();
            _callback.OnConnectionStateChange(this, (GattStatus)8, ProfileState.Disconnected);
        }

        void Drop()
        {
            _connected = false;
            _discovered = false;
            lock (_channels)
                foreach (var c in _channels.Values) c.Socket.Close();
        }
    }
}
