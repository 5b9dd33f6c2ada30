/*
 * Implements a ZebraSocket over Bluetooth LE GATT on Android. Bytes go to the printer by writing
 * one characteristic and come back as indications on another. Connect registers a bond-state
 * receiver, creates or reuses the per-address record in BluetoothLeDeviceCollection, and opens
 * GATT. It then blocks until the callbacks have discovered the service and a successful
 * indication-descriptor write has set Paired. Callbacks run on other threads and reach the waiting
 * caller only through socket flags and the shared record's ChannelWriteFinishedMap,
 * ChannelReadOutputStreamMap, Mtu and WaitingForMtuToChange. Close decrements a per-address
 * reference count and disconnects at zero; a status-133 error makes Close call Connect once more.
 */
using System;
using System.IO;
using System.Linq;
using Android.Bluetooth;
using Android.Runtime;
using Java.Lang;
using Java.Lang.Reflect;
using Java.Util;
using Android.Content;
using Android.OS;
using Zebra.Sdk.Util.Internal;

namespace Zebra.Sdk.Comm.Internal {
    class ZebraBluetoothLeSocket : ZebraSocket {
        /// <summary>
        /// The service fetched after discovery and again on every write; if it is missing,
        /// discovery closes the socket and Write throws "Gatt Service not found".
        /// </summary>
        private static readonly UUID PARSER_DATA_SERVICE_UUID = UUID.FromString("38eb4a80-c570-11e3-9507-0002a5d5c51b");
        /// <summary>
        /// Descriptor on the receive characteristic that gets EnableIndicationValue written to it,
        /// both in OnServicesDiscovered and after bonding completes.
        /// </summary>
        private static readonly UUID DATA_NOTIFICATION_UUID = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// All timeouts are milliseconds compared with JavaSystem.CurrentTimeMillis: 30 s for each
        /// of Connect's two wait phases, 1.5 s for Close to see the record removed, 10 s per chunk
        /// acknowledgement.
        /// </summary>
        private const long DEFAULT_CONNECTION_TIMEOUT_INTERVAL = 30000;
        private const long DEFAULT_CONNECTION_CLOSE_TIMEOUT_INTERVAL = 1500;
        private const long DEFAULT_WRITE_TIMEOUT_INTERVAL = 10000;
        /// <summary>
        /// MAX_MTU_SIZE is requested on the first write of a channel; OnMtuChanged subtracts
        /// MTU_OFFSET from the granted value to get the per-chunk payload size.
        /// </summary>
        private const int MAX_MTU_SIZE = 515;
        private const int MTU_OFFSET = 3;
        /// <summary>
        /// Compared with the descriptor-write status cast to int; on a match the socket marks
        /// failure and closes.
        /// </summary>
        private const int GATT_BUSY = 132;
        /// <summary>
        /// Per-instance characteristic UUIDs from the constructor; the streams use these, while
        /// discovery uses the static CURRENT_ copies below.
        /// </summary>
        private UUID PARSER_DATA_FROM_PRINTER_CHAR_UUID;
        private UUID PARSER_DATA_TO_PRINTER_CHAR_UUID;
        /// <summary>
        /// Static, so shared by every socket: each Connect overwrites them under connectLock, and
        /// OnServicesDiscovered reads whichever values the most recent Connect stored.
        /// </summary>
        private static UUID CURRENT_DATA_FROM_PRINTER_UUID;
        private static UUID CURRENT_DATA_TO_PRINTER_UUID;
        private readonly BluetoothAdapter bluetoothAdapter;
        private BluetoothDevice bluetoothDevice;
        private BluetoothGattCharacteristic sendDataCharacteristic;
        private BluetoothGattCharacteristic receiveDataCharacteristic;
        private readonly string macAddress;
        private readonly Context context;
        /// <summary>
        /// Result of the first WriteDescriptor in OnServicesDiscovered; false leads to a wait for
        /// bonding or to failure.
        /// </summary>
        private bool firstWriteSuccessful;
        private BondingBroadcastReceiver bondingBroadcastReceiver;
        /// <summary>
        /// Starts true; callbacks set it false on failure, and both wait loops in Connect throw as
        /// soon as they see false.
        /// </summary>
        private bool gattSuccess = true;
        private bool receiverRegistered = false;
        /// <summary>
        /// Static, so Connect calls on all sockets run one at a time; writeLock likewise serializes
        /// Write across all sockets and addresses.
        /// </summary>
        private readonly static object connectLock = new object();
        /// <summary>
        /// Set by Close before Disconnect so that the bond-wait loops in OnServicesDiscovered can
        /// return instead of spinning.
        /// </summary>
        private bool connectionIsClosing = false;
        private readonly static object writeLock = new object();
        /// <summary>
        /// gattError is set only by a status-133 state change; failedConnection limits the
        /// resulting Close-then-Connect retry to one attempt.
        /// </summary>
        private bool gattError = false;
        private bool failedConnection = false;

        /// <summary>
        /// Nothing is kept in the MemoryStream buffer; both byte-level overrides funnel into
        /// Write(byte[]), which sends the data over GATT synchronously.
        /// </summary>
        public class BluetoothLeOutputStream : MemoryStream {
            private ZebraBluetoothLeSocket socket;

            public BluetoothLeOutputStream(ZebraBluetoothLeSocket socket) {
                this.socket = socket;
            }

            public override void WriteByte(byte value) {
                this.Write(new byte[] { value });
            }

            public override void Write(byte[] buffer, int offset, int count) {
                // Copies the requested slice first, e.g. offset 2 and count 3 on a 10-byte buffer
                // sends bytes 2, 3 and 4.
                Write(buffer.Skip(offset).Take(count).ToArray());
            }

            /// <summary>
            /// Looks the record up by MAC on every call, so it always uses whatever Gatt the
            /// collection currently holds for that address.
            /// </summary>
            public void Write(byte[] data) {
                lock (ZebraBluetoothLeSocket.writeLock) {
                    BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress);
                    BluetoothGatt gatt = connectionData.Gatt;                    

                    if (gatt == null) {
                        throw new System.IO.IOException("No bluetoothGatt found for connection.");
                    }

                    BluetoothGattService service = gatt.GetService(PARSER_DATA_SERVICE_UUID);

                    if (service != null) {
                        // The characteristic is re-fetched from the live service each time rather
                        // than taken from the one stored during discovery.
                        socket.sendDataCharacteristic = service.GetCharacteristic(socket.PARSER_DATA_TO_PRINTER_CHAR_UUID);

                        // Only the first write on a channel requests the larger MTU, then polls
                        // WaitingForMtuToChange up to 100 times at 100 ms (about 10 s); if
                        // OnMtuChanged never arrives it proceeds with the Mtu already stored.
                        if (connectionData.FirstWriteForThisChannel) {
                            connectionData.FirstWriteForThisChannel = false;
                            socket.RequestLargerMtu(gatt);                            
                            var checkCount = 100;

                            while (connectionData.WaitingForMtuToChange && checkCount-- > 0) {
                                Sleeper.Sleep(100);
                            }
                        }

                        // Mtu is the chunk size: with Mtu 182 and 400 bytes the chunks are 0–182,
                        // 182–364 and 364–400, the last end clipped to the data length.
                        var mtu = connectionData.Mtu;
                        var index = 0;
                        var amountWritten = 0;

                        while (index < data.Length) {
                            var end = index + mtu;

                            if (end >= data.Length) {
                                end = data.Length;
                            }

                            var chunk = Arrays.CopyOfRange(data, index, end);
                            amountWritten += chunk.Length;
                            var channelWriteFinished = connectionData.ChannelWriteFinishedMap;
                            // Cleared before the write is issued so the wait below ends only on
                            // the OnCharacteristicWrite for this chunk; clearing afterwards could
                            // erase an acknowledgement that had already arrived.
                            channelWriteFinished[socket.PARSER_DATA_TO_PRINTER_CHAR_UUID] = false;
                            socket.sendDataCharacteristic.SetValue(chunk);
                            // False means the write was not started; the exception stops the loop,
                            // so later chunks are not sent.
                            var success = gatt.WriteCharacteristic(socket.sendDataCharacteristic);

                            if (!success) {
                                throw new System.IO.IOException("Bluetooth LE Write failed");
                            }

                            index = end;
                            // Each chunk must be acknowledged within
                            // DEFAULT_WRITE_TIMEOUT_INTERVAL, polled every 1 ms; the callback sets
                            // the flag whatever the write status was.
                            var start = JavaSystem.CurrentTimeMillis();

                            while (!channelWriteFinished[socket.PARSER_DATA_TO_PRINTER_CHAR_UUID]) {
                                Sleeper.Sleep(1);

                                if (JavaSystem.CurrentTimeMillis() >= start + DEFAULT_WRITE_TIMEOUT_INTERVAL) {
                                    throw new System.IO.IOException("Bluetooth LE Write timed out");
                                }
                            }
                        }
                        if (amountWritten != data.Length) {
                            throw new System.IO.IOException("Amount of data written does not match amount of data brought in to be written.");
                        }
                    }
                    else {
                        throw new System.IO.IOException("Gatt Service not found.");
                    }
                }
            }
        }

        /// <summary>
        /// Reads come from the per-channel BinaryWriter that OnCharacteristicChanged fills;
        /// tempBufferedData holds bytes already taken out of that shared buffer but not yet
        /// returned to the caller.
        /// </summary>
        public class BluetoothLeInputStream : MemoryStream {
            private ZebraBluetoothLeSocket socket;
            byte[] tempBufferedData = null;

            public BluetoothLeInputStream(ZebraBluetoothLeSocket socket) {
                this.socket = socket;
            }

            public override int ReadByte() {
                // Leftover bytes are served first, one per call, copying the remainder each time.
                if (tempBufferedData != null && tempBufferedData.Length != 0) {
                    var value = tempBufferedData[0];
                    tempBufferedData = Arrays.CopyOfRange(tempBufferedData, 1, tempBufferedData.Length);

                    return value;
                }

                // The read map is keyed by the UUID's string form, unlike ChannelWriteFinishedMap,
                // which is keyed by the UUID itself.
                BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress);
                var binaryWriter = connectionData.ChannelReadOutputStreamMap[socket.PARSER_DATA_FROM_PRINTER_CHAR_UUID.ToString()];
                var byteCount = -1;

                // Locks the same writer that OnCharacteristicChanged locks, so taking the snapshot
                // and clearing it with SetLength(0) cannot interleave with an incoming indication,
                // and no byte is returned twice.
                lock (binaryWriter) {
                    if (binaryWriter.BaseStream.Length > 0) {
                        tempBufferedData = ((MemoryStream)binaryWriter.BaseStream).ToArray();
                        byteCount = tempBufferedData.Length;
                        binaryWriter.BaseStream.SetLength(0);
                    }
                }

                // Returns -1 at once when nothing is pending instead of waiting for data.
                if (byteCount <= 0) {
                    return -1;
                }

                var readValue = tempBufferedData[0];
                tempBufferedData = Arrays.CopyOfRange(tempBufferedData, 1, tempBufferedData.Length);

                return readValue;
            }

            /// <summary>
            /// Length is not a stored size. It pulls the pending bytes into tempBufferedData so that
            /// later Reads return them, reports at most 4096 of them, and 0 when nothing has arrived.
            /// </summary>
            public override long Length {
                get {
                    if (tempBufferedData != null && tempBufferedData.Length != 0) {
                        return tempBufferedData.Length;
                    }

                    var tempData = new byte[4096];
                    var amountRead = Read(tempData);

                    if (amountRead > 0) {
                        // tempBufferedData is empty here, but Read may have refilled it with
                        // overflow: with 5000 bytes pending, Read copies 4096 and keeps 904, and
                        // prepending the 4096 restores all 5000 in order while 4096 is reported.
                        tempBufferedData = Arrays.CopyOfRange(tempData, 0, amountRead).Concat(tempBufferedData ?? new byte[0]).ToArray();
                    }

                    return amountRead >= 0 ? amountRead : 0;
                }
            }

            /// <summary>
            /// Convenience overload that fills the whole destination array from index 0.
            /// </summary>
            public int Read(byte[] destination) {
                return this.Read(destination, 0, destination.Length);
            }

            public override int Read(byte[] buffer, int offset, int count) {

                // Buffered bytes are returned without touching the shared buffer, even if more has
                // arrived, limited by count, room left and buffer size; e.g. 10 buffered with
                // count 4 returns 4 and keeps 6.
                if (tempBufferedData != null && tempBufferedData.Length != 0) {
                    var amountOfData = 0;

                    for (var i = 0; i < count && offset + i < buffer.Length && i < tempBufferedData.Length; i++) {
                        buffer[offset + i] = tempBufferedData[i];
                        amountOfData++;
                    }

                    if (amountOfData < tempBufferedData.Length) {
                        tempBufferedData = Arrays.CopyOfRange(tempBufferedData, amountOfData, tempBufferedData.Length);

                    }
                    else {
                        tempBufferedData = null;
                    }

                    return amountOfData;
                }

                // Otherwise it snapshots and empties the shared buffer under its lock; with
                // nothing pending the result is 0, so callers have to poll.
                BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress);
                var binaryWriter = connectionData.ChannelReadOutputStreamMap[socket.PARSER_DATA_FROM_PRINTER_CHAR_UUID.ToString()];
                byte[] byteArray;

                lock (binaryWriter) {
                    byteArray = ((MemoryStream)binaryWriter.BaseStream).ToArray();
                    binaryWriter.BaseStream.SetLength(0);
                }

                int byteCount = byteArray.Length;

                if (byteCount == -1) {
                    return -1;
                }

                // Clamps to bytes available, count and room after offset: 300 pending, count 256,
                // offset 0 and a 1024-byte buffer copy 256 and keep 44 in tempBufferedData.
                int amountToCopy = System.Math.Max(0, System.Math.Min(byteCount, System.Math.Min(count, buffer.Length - offset)));

                for (int i = 0; i < amountToCopy; i++) {
                    buffer[offset + i] = byteArray[i];
                }

                if (amountToCopy < byteCount) {
                    tempBufferedData = Arrays.CopyOfRange(byteArray, amountToCopy, byteCount);
                }

                return amountToCopy;
            }

            public override long Seek(long offset, System.IO.SeekOrigin loc) {
                return 0;
            }
        }

        /// <summary>
        /// Android GATT callback bound to the socket whose Connect created the Gatt; a reused Gatt
        /// keeps reporting to that first socket's fields, while shared state is reached through the
        /// record found by MAC.
        /// </summary>
        private class BluetoothLeGattCallback : BluetoothGattCallback {
            private ZebraBluetoothLeSocket socket;

            public BluetoothLeGattCallback(ZebraBluetoothLeSocket socket) {
                this.socket = socket;
            }

            /// <summary>
            /// Success sets Paired, which ends Connect's second wait loop; GATT_BUSY fails the
            /// connection; any other status is ignored, leaving the bond receiver's retry or
            /// Connect's timeout to settle it.
            /// </summary>
            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status) {
                if (status == GattStatus.Success) {
                    BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress).Paired = true;
                }
                else if ((int)status == GATT_BUSY) {
                    this.socket.gattSuccess = false;
                    this.socket.Close();
                    return;
                }
            }

            /// <summary>
            /// Releases the writer waiting on this characteristic's flag, whatever the status.
            /// </summary>
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) {
                BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress);
                connectionData.ChannelWriteFinishedMap[characteristic.Uuid] = true;
                base.OnCharacteristicWrite(gatt, characteristic, status);
            }

            /// <summary>
            /// Status 133 only sets gattError for Connect and Close to act on. Connected starts
            /// service discovery, and Disconnected drops the record, which Close's wait loop
            /// watches for. Any other state except Connecting fails and closes the socket.
            /// </summary>
            public override void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState) {
                if ((int)status == 133) {
                    this.socket.gattError = true;
                }
                else if (newState == ProfileState.Connected) {
                    socket.SetBalancedConnectionPriority(gatt);
                    gatt.DiscoverServices();
                }
                else if (newState == ProfileState.Disconnected) {
                    socket.RemoveConnectionData();
                }
                else if (newState != ProfileState.Connecting) {
                    socket.gattSuccess = false;
                    socket.Close();
                }

                base.OnConnectionStateChange(gatt, status, newState);
            }

            /// <summary>
            /// Setting sendDataCharacteristic here is what ends Connect's first wait loop, so it
            /// happens before bonding and indications are settled.
            /// </summary>
            public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status) {
                if (status == GattStatus.Success) {
                    var service = gatt.GetService(PARSER_DATA_SERVICE_UUID);

                    if (service != null) {
                        socket.sendDataCharacteristic = service.GetCharacteristic(CURRENT_DATA_TO_PRINTER_UUID);
                        socket.receiveDataCharacteristic = service.GetCharacteristic(CURRENT_DATA_FROM_PRINTER_UUID);

                        // Indications cannot be enabled while bonding is in progress, so this
                        // waits, giving up quietly if Close has started.
                        while (gatt.Device.BondState == Bond.Bonding) {
                            Sleeper.Sleep(10);

                            if (socket.connectionIsClosing) {
                                return;
                            }
                        }

                        // If the descriptor write cannot start because bonding is under way, it
                        // waits for bonding to finish and continues; if not bonding, the
                        // connection fails.
                        BluetoothGattDescriptor descriptor = socket.receiveDataCharacteristic.GetDescriptor(DATA_NOTIFICATION_UUID);
                        descriptor.SetValue(BluetoothGattDescriptor.EnableIndicationValue.ToArray());
                        socket.firstWriteSuccessful = gatt.WriteDescriptor(descriptor);
                        
                        if (!socket.firstWriteSuccessful) {
                            if (gatt.Device.BondState == Bond.Bonding) {
                                do {
                                    Sleeper.Sleep(10);

                                    if (socket.connectionIsClosing) {
                                        return;
                                    }
                                }
                                while (gatt.Device.BondState == Bond.Bonding); // do-while to ensure passkey has been entered 
                            }
                            else {
                                socket.gattSuccess = false;
                                socket.Close();
                                return;
                            }
                        }

                        // Enables local delivery of changes so OnCharacteristicChanged fires;
                        // gattSuccess is reset to true because an earlier failure may have cleared
                        // it.
                        gatt.SetCharacteristicNotification(socket.receiveDataCharacteristic, true);
                        socket.gattSuccess = true;
                    }
                    else {
                        socket.gattSuccess = false;
                        socket.Close();
                    }
                }
                else {
                    socket.gattSuccess = false;
                    socket.Close();
                }
            }

            /// <summary>
            /// Appends each non-empty indication to the buffer for its characteristic; values for a
            /// channel with no writer registered by Connect, or arriving after the record is gone,
            /// are dropped.
            /// </summary>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) {
                if (characteristic != null) {
                    var value = characteristic.GetValue();

                    if (value.Length != 0) {
                        BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress);

                        if (connectionData != null) {
                            if (connectionData.ChannelReadOutputStreamMap.ContainsKey(characteristic.Uuid.ToString())) {
                                var binaryWriter = connectionData.ChannelReadOutputStreamMap[characteristic.Uuid.ToString()];

                                lock (binaryWriter) {
                                    binaryWriter.Write(value);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The granted MTU less MTU_OFFSET becomes the chunk size, capped at 182: 515 gives
            /// 512, capped to 182; 23 gives 20. The status is not checked, and the flag is cleared
            /// so the first write stops waiting.
            /// </summary>
            public override void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status) {
                BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress);
                connectionData.Mtu = mtu - MTU_OFFSET;

                if (connectionData.Mtu > 182) {
                    connectionData.Mtu = 182;
                }

                connectionData.WaitingForMtuToChange = false;
            }
        }

        /// <summary>
        /// Registered by Connect for bond-state broadcasts; events for other devices are ignored by
        /// comparing the address with macAddress.
        /// </summary>
        private class BondingBroadcastReceiver : BroadcastReceiver {
            private ZebraBluetoothLeSocket socket = null;

            public BondingBroadcastReceiver(ZebraBluetoothLeSocket socket) {
                this.socket = socket;
            }

            public override void OnReceive(Context context, Intent intent) {
                BluetoothDevice bondedDevice = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                int bondState = intent.GetIntExtra(BluetoothDevice.ExtraBondState, -1);

                if (bondedDevice != null) {
                    if (!bondedDevice.Address.Equals(socket.macAddress)) {
                        return;
                    }

                    // After bonding completes and a 1 s pause, if no descriptor write has set
                    // Paired, it writes the indication descriptor again; OnDescriptorWrite reports
                    // success later.
                    if (bondState == (int)Bond.Bonded) {
                        Sleeper.Sleep(1000);
                        
                        BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress);

                        if (connectionData != null && !connectionData.Paired) {
                            if (socket.receiveDataCharacteristic != null) {
                                BluetoothGattDescriptor indicationDescriptor = socket.receiveDataCharacteristic.GetDescriptor(DATA_NOTIFICATION_UUID);

                                if (indicationDescriptor != null) {
                                    indicationDescriptor.SetValue(BluetoothGattDescriptor.EnableIndicationValue.ToArray());

                                    // A write that cannot even be started fails the socket and
                                    // closes it.
                                    if (!BluetoothLeDeviceCollection.FindConnectionData(socket.macAddress).Gatt.WriteDescriptor(indicationDescriptor)) {
                                        socket.gattSuccess = false;
                                        socket.Close();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only stores settings and the default adapter; nothing connects until Connect, which
        /// throws if the adapter or address is null.
        /// </summary>
        public ZebraBluetoothLeSocket(string macAddress, Context context, UUID dataFromPrinterUUID, UUID dataToPrinterUUID) {
            this.macAddress = macAddress;
            this.context = context;
            this.bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            this.failedConnection = false;
            PARSER_DATA_FROM_PRINTER_CHAR_UUID = dataFromPrinterUUID;
            PARSER_DATA_TO_PRINTER_CHAR_UUID = dataToPrinterUUID;
        }

        /// <summary>
        /// RequestConnectionPriority and RequestMtu exist from Android API level 21, so on older
        /// releases neither request is made.
        /// </summary>
        private void SetBalancedConnectionPriority(BluetoothGatt gatt) {
            if ((int)Build.VERSION.SdkInt >= 21) {
#pragma warning disable 253
                gatt.RequestConnectionPriority(GattConnectionPriority.Balanced);
#pragma warning restore 253
            }
        }

        private void RequestLargerMtu(BluetoothGatt gatt) {
            if ((int)Build.VERSION.SdkInt >= 21) {
#pragma warning disable 253
                gatt.RequestMtu(MAX_MTU_SIZE);
#pragma warning restore 253
            }
        }

        /// <summary>
        /// Either starts a new GATT connection and waits for it, or reuses the record's existing
        /// Gatt. Each successful path increments the per-address reference count that Close
        /// decrements.
        /// </summary>
        public void Connect() {
            this.gattError = false;

            if (this.context == null) {
                throw new System.IO.IOException("Context is null. Set the context prior to calling Open.");
            }

            if (this.bluetoothAdapter == null || this.macAddress == null) {
                throw new System.IO.IOException("Invalid Bluetooth Configuration");
            }

            lock (connectLock) {
                CURRENT_DATA_FROM_PRINTER_UUID = PARSER_DATA_FROM_PRINTER_CHAR_UUID;
                CURRENT_DATA_TO_PRINTER_UUID = PARSER_DATA_TO_PRINTER_CHAR_UUID;
                BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(this.macAddress);

                // First connection for this address: register the bond receiver and create the
                // record that the callbacks and streams look up.
                if (connectionData == null) {
                    IntentFilter bondingIntentFilter = new IntentFilter(BluetoothDevice.ActionBondStateChanged);
                    this.bondingBroadcastReceiver = new BondingBroadcastReceiver(this);
                    this.context.RegisterReceiver(this.bondingBroadcastReceiver, bondingIntentFilter);
                    this.receiverRegistered = true;
                    this.connectionIsClosing = false;
                    BluetoothLeDeviceCollection.RecordConnectionData(this.macAddress);
                    connectionData = BluetoothLeDeviceCollection.FindConnectionData(this.macAddress);
                }
                else {
                    // A record without a Gatt cannot be reused. If this socket already holds a
                    // device that the system reports as GATT-connected, it returns without
                    // resetting anything.
                    if (connectionData.Gatt == null) {
                        throw new System.IO.IOException("No bluetoothGatt found for connection.");
                    }
                    else {
                        if (this.bluetoothDevice != null) {
                            if (((BluetoothManager)this.context.GetSystemService(Context.BluetoothService)).GetConnectionState(this.bluetoothDevice, ProfileType.Gatt) == ProfileState.Connected) {
                                return;
                            }
                        }
                    }
                }

                // Resets Paired and installs a fresh read buffer, dropping bytes left over from
                // earlier use of the channel.
                connectionData.Paired = false;
                connectionData.ChannelReadOutputStreamMap[CURRENT_DATA_FROM_PRINTER_UUID.ToString()] = new BinaryWriter(new MemoryStream());

                var previouslyConnectedGatt = connectionData.Gatt;

                // The refresh method is found and invoked by Java reflection. For a reused Gatt,
                // Connect returns right after starting discovery; Paired and the characteristics
                // are set later by the callbacks.
                if (previouslyConnectedGatt != null) { // gatt exists from a connection that has been closed previously
                    try {
                        Class gattClass = Class.FromType(typeof(Android.Bluetooth.BluetoothGatt));
                        Method mRefresh = gattClass.GetMethod("refresh");

                        if (mRefresh != null) {
                            mRefresh.Invoke(previouslyConnectedGatt);
                        }
                    }
                    catch (Java.Lang.Exception e) {
                        throw new System.IO.IOException("Bluetooth LE Gatt failed to Connect as cannot refresh the BluetoothGatt services - error: " + e.ToString());
                    }
                    BluetoothLeDeviceCollection.IncrementReferenceCount(this.macAddress);
                    previouslyConnectedGatt.DiscoverServices();
                }
                else {// no gatt exists, thus this will be the first connection
                    // connectStart is taken before ConnectGatt so the 30 s budget covers
                    // connection and discovery; autoConnect is false and the LE transport is
                    // forced.
                    var connectStart = JavaSystem.CurrentTimeMillis();
                    this.bluetoothDevice = bluetoothAdapter.GetRemoteDevice(macAddress);

#pragma warning disable 253
                    var gatt = bluetoothDevice.ConnectGatt(this.context, false, new BluetoothLeGattCallback(this), BluetoothTransports.Le);
#pragma warning restore 253

                    // A null Gatt skips recording and counting, leaving the loop below to end by
                    // timeout.
                    if (gatt != null) {
                        try {
                            Class gattClass = Class.FromType(typeof(Android.Bluetooth.BluetoothGatt));
                            Method mRefresh = gattClass.GetMethod("refresh");

                            if (mRefresh != null) {
                                mRefresh.Invoke(gatt);
                            }
                        }
                        catch (Java.Lang.Exception e) {
                            throw new System.IO.IOException("Bluetooth LE Gatt failed to Connect as cannot refresh the BluetoothGatt services - error: " + e.ToString());
                        }
                        connectionData = BluetoothLeDeviceCollection.FindConnectionData(macAddress);
                        connectionData.Gatt = gatt;
                        BluetoothLeDeviceCollection.IncrementReferenceCount(macAddress);
                    }

                    // Phase one ends when discovery sets sendDataCharacteristic. It can also end
                    // on gattSuccess false, on timeout with Close, or on the first status-133
                    // error, where Close runs the single retry.
                    while (this.sendDataCharacteristic == null) {
                        Sleeper.Sleep(1);

                        if (this.gattSuccess == false) {
                            throw new System.IO.IOException("Bluetooth LE Gatt failed to Connect");
                        }

                        if (JavaSystem.CurrentTimeMillis() >= connectStart + DEFAULT_CONNECTION_TIMEOUT_INTERVAL) {
                            this.Close();
                            throw new System.IO.IOException("Bluetooth LE Gatt failed to Connect");
                        }

                        if (gattError && !failedConnection) {
                            Close();
                            return; // to allow a fail-safe reconnect call
                        }
                    }

                    // Phase two waits for Paired, set only by a successful descriptor write, which
                    // may need a passkey; hence the timeout message.
                    var start = JavaSystem.CurrentTimeMillis();

                    while (connectionData.Paired == false) {
                        Sleeper.Sleep(1);

                        if (this.gattSuccess == false) {
                            throw new System.IO.IOException("Bluetooth LE Gatt failed to Connect");
                        }

                        if (JavaSystem.CurrentTimeMillis() >= start + DEFAULT_CONNECTION_TIMEOUT_INTERVAL) {
                            this.Close();
                            throw new System.IO.IOException("Passkey not entered");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unregisters the receiver only once and decrements the reference count. At zero it
        /// disconnects and waits for the record to disappear, then retries Connect once after a
        /// status-133 error.
        /// </summary>
        public void Close() {
            if (this.receiverRegistered && this.context != null) {
                this.receiverRegistered = false;
                this.context.UnregisterReceiver(this.bondingBroadcastReceiver);
            }

            if (this.bluetoothAdapter == null) {
                return;
            }

            BluetoothLeDeviceCollection.DecrementReferenceCount(this.macAddress);
            var refCount = BluetoothLeDeviceCollection.GetReferenceCount(this.macAddress);

            if (refCount == 0) {
                bluetoothDevice = null;
                
                BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(macAddress);

                if (connectionData != null) {
                    BluetoothGatt validGatt = connectionData.Gatt;

                    if (validGatt != null) {
                        connectionIsClosing = true;
                        validGatt.Disconnect();
                        var start = JavaSystem.CurrentTimeMillis();

                        // Normally the Disconnected callback removes the record. After 1.5 s the
                        // socket removes it itself, and the next check ends the loop.
                        while (BluetoothLeDeviceCollection.FindConnectionData(this.macAddress) != null) {
                            if (JavaSystem.CurrentTimeMillis() >= start + DEFAULT_CONNECTION_CLOSE_TIMEOUT_INTERVAL) {
                                this.RemoveConnectionData();
                            }

                            Sleeper.Sleep(10);
                        }
                    }
                }
            }
            
            // failedConnection is set before Connect so a second 133 error cannot retry again;
            // Monitor locks are reentrant, so calling Connect from inside its own locked region on
            // the same thread does not deadlock.
            if (gattError && !failedConnection) {
                failedConnection = true;
                Connect();
                return;
            }
        }

        /// <summary>
        /// Each call makes a new stream, and leftover bytes live in that stream instance, so bytes
        /// pulled by one reader are not seen by another.
        /// </summary>
        public BinaryReader GetInputStream() {
            return new BinaryReader(new BluetoothLeInputStream(this));
        }

        /// <summary>
        /// Write state lives in the shared record, so any number of these writers use the same
        /// channel flags.
        /// </summary>
        public BinaryWriter GetOutputStream() {
            return new BinaryWriter(new BluetoothLeOutputStream(this));
        }

        /// <summary>
        /// Closes the Gatt and deletes the record; called from the Disconnected callback and the
        /// Close timeout, and a second call finds no record and does nothing.
        /// </summary>
        private void RemoveConnectionData() {
            BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(this.macAddress);
            
            if (connectionData != null) {
                connectionData.Gatt.Close();
                BluetoothLeDeviceCollection.RemoveConnectionData(this.macAddress);
            }
        }
    }
}
