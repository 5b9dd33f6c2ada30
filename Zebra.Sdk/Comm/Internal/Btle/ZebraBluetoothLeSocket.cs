/*
 * Carries a byte channel to a printer over a Bluetooth LE GATT service, with one connection per
 * MAC address shared through BluetoothLeDeviceCollection and reference counted across sockets.
 * Connect opens or joins the GATT connection. For a new connection it waits until the callback has
 * found the send characteristic and a descriptor write has set Paired. Close releases one
 * reference and disconnects when none remain. Outgoing bytes pass through BluetoothLeOutputStream,
 * which splits them into MTU-sized characteristic writes and waits for each write callback, while
 * characteristic changes are appended by the callback to a per-channel MemoryStream that
 * BluetoothLeInputStream drains without blocking. Connect must run before either stream is used,
 * since both look up the connection data it creates.
 */
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Java.Lang;
using Java.Util;
using System;
using System.IO;
using System.Linq;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Util.Internal;
using Arrays = Java.Util.Arrays;

namespace Zebra.Sdk.Comm.Internal.Btle
{
    /// <summary>
    /// Provides a mechanism for writing and reading data to and from a Zebra printer via Bluetooth Low Energy.
    /// This class should not be used directly. Instead use an instance of the <see cref="IConnection"/> class.
    /// </summary>
    internal class ZebraBluetoothLeSocket : ZebraSocket
    {
        /// <summary>
        /// Sends everything written to it to the printer instead of keeping it. WriteByte and both
        /// Write overloads end in Write(byte[]), which blocks until the write callback has fired
        /// for every chunk or an IOException is thrown.
        /// </summary>
        public class BluetoothLeOutputStream : MemoryStream
        {
            private ZebraBluetoothLeSocket socket;

            public BluetoothLeOutputStream(ZebraBluetoothLeSocket socket)
            {
                this.socket = socket;
            }

            public override void WriteByte(byte value)
            {
                // A single byte goes out as its own one-byte chunk, with its own wait for the
                // write callback.
                this.Write(new byte[] { value });
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Copies the requested slice. If offset plus count runs past the buffer, Take
                // yields fewer bytes: offset 8 and count 10 on a 12-byte buffer sends 4.
                this.Write(
                    buffer
                    .Skip(offset)
                    .Take(count)
                    .ToArray()
                );
            }

            public void Write(byte[] data)
            {
                // writeLock is static, so writes from every socket in the process run one at a
                // time and only one chunk waits on its write callback at once.
                lock (writeLock)
                {
                    BluetoothLeDeviceConnectionData connection = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress);

                    var gatt = connection.Gatt;
                    if (gatt == null)
                    {
                        throw new IOException("No bluetoothGatt found for connection.");
                    }

                    var service = gatt.GetService(PARSER_DATA_SERVICE_UUID);
                    if (service != null)
                    {
                        // The send characteristic is looked up again on each call with this
                        // socket's own UUID, since the shared GATT callback may have stored
                        // another channel's characteristic in this field.
                        this.socket.sendDataCharacteristic = service.GetCharacteristic(this.socket.PARSER_DATA_TO_PRINTER_CHAR_UUID);

                        // Only the first write on a connection asks for a larger MTU. The flag is
                        // cleared first so later writes skip this. The loop then polls at most 100
                        // times for OnMtuChanged to clear WaitingForMtuToChange, and goes on with
                        // whatever Mtu holds.
                        if (connection.FirstWriteForThisChannel)
                        {
                            connection.FirstWriteForThisChannel = false;
                            this.socket.RequestLargerMtu(gatt);
                            var checkCount = 100;
                            while (connection.WaitingForMtuToChange && checkCount-- > 0)
                            {
                                Sleeper.Sleep(100);
                            }
                        }
                        // Mtu is the payload size per chunk; if OnMtuChanged reports 515, it
                        // stores 512.
                        var mtu = connection.Mtu;
                        var startPos = 0;
                        var amountWritten = 0;

                        // Splits data into Mtu-sized pieces. With Mtu 512 and 1200 bytes, endPos
                        // goes 512, then 1024, then 1536, which is clamped to 1200, so 512, 512
                        // and 176 bytes are sent. Empty data sends nothing.
                        while (startPos < data.Length)
                        {
                            var endPos = startPos + mtu;
                            if (endPos >= data.Length)
                            {
                                endPos = data.Length;
                            }

                            byte[] dataToWrite = Arrays.CopyOfRange(data, startPos, endPos);

                            amountWritten += dataToWrite.Length;
                            var writeFinishedMap = connection.ChannelWriteFinishedMap;
                            // The flag is reset before the write starts. If it were reset
                            // afterwards, a fast OnCharacteristicWrite could be overwritten and
                            // the wait below would run into its timeout.
                            writeFinishedMap[this.socket.PARSER_DATA_TO_PRINTER_CHAR_UUID] = false;

                            this.socket.sendDataCharacteristic.SetValue(dataToWrite);
                            var writeStarted = gatt.WriteCharacteristic(this.socket.sendDataCharacteristic);
                            // A false result means the write was not started, so no write callback
                            // will arrive for this chunk.
                            if (writeStarted == false)
                            {
                                throw new IOException("Bluetooth LE Write failed");
                            }

                            startPos = endPos;
                            // Each chunk gets its own 10000 ms window, measured from when its
                            // write was started, for OnCharacteristicWrite to set the flag.
                            var startTime = JavaSystem.CurrentTimeMillis();
                            while (!writeFinishedMap[this.socket.PARSER_DATA_TO_PRINTER_CHAR_UUID])
                            {
                                Sleeper.Sleep(1);
                                if (JavaSystem.CurrentTimeMillis() >= startTime + ZebraBluetoothLeSocket.DEFAULT_WRITE_TIMEOUT_INTERVAL)
                                {
                                    throw new IOException("Bluetooth LE Write timed out");
                                }
                            }
                        }

                        if (amountWritten != data.Length)
                        {
                            throw new IOException("Amount of data written does not match amount of data brought in to be written.");
                        }
                    }
                    else
                    {
                        throw new IOException("Gatt Service not found.");
                    }
                }
            }
        }

        /// <summary>
        /// Gives non-blocking reads of one channel. Bytes come first from a holdback array owned by
        /// this instance, then from a snapshot of the shared buffer that OnCharacteristicChanged
        /// fills. Each wrapper has its own holdback, so bytes kept back by one instance are not
        /// seen through another.
        /// </summary>
        public class BluetoothLeInputStream : MemoryStream
        {
            private ZebraBluetoothLeSocket socket;
            /// <summary>
            /// Bytes already taken from the shared buffer but not yet handed to a caller. They are
            /// always served before a new snapshot is taken, which keeps the byte order.
            /// </summary>
            private byte[] tempBufferedData = null;

            public BluetoothLeInputStream(ZebraBluetoothLeSocket socket)
            {
                this.socket = socket;
            }

            /// <summary>
            /// Returns the next byte as 0 to 255, or -1 when nothing is held back and nothing has
            /// arrived; it never waits for data.
            /// </summary>
            public override int ReadByte()
            {
                if (tempBufferedData != null && tempBufferedData.Length > 0)
                {
                    byte b = tempBufferedData[0];
                    tempBufferedData = Arrays.CopyOfRange(tempBufferedData, 1, tempBufferedData.Length);
                    return b;
                }
                BluetoothLeDeviceConnectionData connection = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress);
                var writer = connection.ChannelReadOutputStreamMap[this.socket.PARSER_DATA_FROM_PRINTER_CHAR_UUID];
                // The shared buffer is snapshotted and then emptied under the writer's lock, which
                // OnCharacteristicChanged also takes, so no notification lands in between.
                lock (writer)
                {
                    tempBufferedData = ((MemoryStream)writer.BaseStream).ToArray();
                    writer.BaseStream.Position = 0;
                    writer.BaseStream.SetLength(0);
                }
                var bytesRead = tempBufferedData.Length;
                if (bytesRead <= 0)
                {
                    return -1;
                }
                byte c = tempBufferedData[0];
                tempBufferedData = Arrays.CopyOfRange(tempBufferedData, 1, tempBufferedData.Length);
                return c;
            }

            /// <summary>
            /// Length peeks by reading up to 1024 bytes into tempBufferedData, ahead of any bytes
            /// the read kept back. It reports what is available now, not a total stream length,
            /// and it never returns a negative value.
            /// </summary>
            public override long Length
            {
                get
                {
                    if (tempBufferedData != null && tempBufferedData.Length > 0)
                    {
                        return tempBufferedData.Length;
                    }
                    byte[] destination = new byte[1024];
                    var amountRead = this.Read(destination);
                    if (amountRead > 0)
                    {
                        // Example: with 1500 bytes waiting, Read hands back 1024 here and holds
                        // back 476. The holdback then becomes all 1500 in order, while Length
                        // returns 1024.
                        tempBufferedData = Arrays.CopyOfRange(destination, 0, amountRead).Concat(tempBufferedData ?? new byte[0]).ToArray();
                    }
                    return amountRead >= 0 ? amountRead : 0;
                }
            }

            public int Read(byte[] destination)
            {
                return Read(destination, 0, destination.Length);
            }

            /// <summary>
            /// When the holdback is non-empty, it alone is served and the shared buffer is not
            /// touched. A call can therefore return fewer than count bytes even when more have
            /// arrived: with 5 held back and count 3, it returns 3 and keeps 2.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (tempBufferedData != null && tempBufferedData.Length > 0)
                {
                    int bytesCopied = 0;
                    for (int k = 0; k < count && (offset + k) < buffer.Length && k < tempBufferedData.Length; k++)
                    {
                        buffer[offset + k] = tempBufferedData[k];
                        bytesCopied++;
                    }
                    // A fully consumed holdback becomes null rather than an empty array, which the
                    // checks above treat the same way.
                    if (bytesCopied < tempBufferedData.Length)
                    {
                        tempBufferedData = Arrays.CopyOfRange(tempBufferedData, bytesCopied, tempBufferedData.Length);
                    }
                    else
                    {
                        tempBufferedData = null;
                    }
                    return bytesCopied;
                }

                BluetoothLeDeviceConnectionData connection = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress);
                var writer = connection.ChannelReadOutputStreamMap[this.socket.PARSER_DATA_FROM_PRINTER_CHAR_UUID];
                byte[] buff;
                // Same snapshot-and-empty step as ReadByte, under the lock that
                // OnCharacteristicChanged also takes.
                lock (writer)
                {
                    buff = ((MemoryStream)writer.BaseStream).ToArray();
                    writer.BaseStream.Position = 0;
                    writer.BaseStream.SetLength(0);
                }
                var bytesRead = buff.Length;
                if (bytesRead == -1)
                {
                    return -1;
                }
                // Copies no more than what arrived, what was asked for and what fits after offset,
                // clamped at zero. With 700 arrived, count 512 and a 1024-byte buffer at offset 0,
                // it copies 512. An empty snapshot returns 0.
                var bytesToCopy = System.Math.Max(0, System.Math.Min(bytesRead, System.Math.Min(count, buffer.Length - offset)));
                for (int j = 0; j < bytesToCopy; j++)
                {
                    buffer[offset + j] = buff[j];
                }
                // The rest, 188 bytes in that example, becomes the holdback. The holdback was
                // empty here, since the branch above returns whenever it has bytes, so nothing is
                // overwritten.
                if (bytesToCopy < bytesRead)
                {
                    tempBufferedData = Arrays.CopyOfRange(buff, bytesToCopy, bytesRead);
                }
                return bytesToCopy;
            }

            /// <summary>
            /// Seek leaves the stream as it is and reports position 0.
            /// </summary>
            public override long Seek(long offset, SeekOrigin loc)
            {
                return 0;
            }
        }

        /// <summary>
        /// GATT service holding both data characteristics; OnServicesDiscovered and Write look it
        /// up by this UUID.
        /// </summary>
        private static readonly UUID PARSER_DATA_SERVICE_UUID = UUID.FromString("38eb4a80-c570-11e3-9507-0002a5d5c51b");
        /// <summary>
        /// Descriptor on the receive characteristic that is written with the enable-indication
        /// value, after service discovery and again after bonding.
        /// </summary>
        private static readonly UUID DATA_NOTIFICATION_UUID = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Per-socket channel UUIDs from the constructor. The read buffer, the write-finished flag
        /// and the send characteristic are keyed by these.
        /// </summary>
        private readonly UUID PARSER_DATA_FROM_PRINTER_CHAR_UUID;
        private readonly UUID PARSER_DATA_TO_PRINTER_CHAR_UUID;

        /// <summary>
        /// Static copies of the UUIDs of the socket that last entered Connect, set under
        /// connectLock. OnServicesDiscovered reads these rather than its own socket's fields. A
        /// callback created by one socket therefore sets up the channel of whichever socket is now
        /// connecting to the shared GATT.
        /// </summary>
        private static UUID CURRENT_DATA_FROM_PRINTER_UUID;
        private static UUID CURRENT_DATA_TO_PRINTER_UUID;

        private readonly static object connectLock = new object();
        private readonly static object writeLock = new object();

        private readonly BluetoothAdapter bluetoothAdapter;
        private BluetoothDevice bluetoothDevice;

        private BluetoothGattCharacteristic sendDataCharacteristic;
        private BluetoothGattCharacteristic receiveDataCharacteristic;
        private string macAddress;

        /// <summary>
        /// Timeouts in milliseconds, compared against CurrentTimeMillis: 30000 for each wait in
        /// Connect, 1500 for the disconnect callback in Close, and 10000 per written chunk.
        /// </summary>
        private const long DEFAULT_CONNECTION_TIMEOUT_INTERVAL = 30000;
        private const long DEFAULT_CONNECTION_CLOSE_TIMEOUT_INTERVAL = 1500;
        private const long DEFAULT_WRITE_TIMEOUT_INTERVAL = 10000;
        /// <summary>
        /// RequestLargerMtu asks for 515; OnMtuChanged subtracts 3 and keeps the rest as the chunk
        /// size, so 515 gives 512.
        /// </summary>
        private const int MAX_MTU_SIZE = 515;
        private const int MTU_OFFSET = 3;

        /// <summary>
        /// Starts true and is cleared by the callbacks and the bonding receiver on failure; the
        /// wait loops in Connect throw once they see it false.
        /// </summary>
        private bool gattSuccess = true;
        /// <summary>
        /// Status value compared with the GattStatus in OnDescriptorWrite. That status closes the
        /// socket, while other non-success statuses change nothing.
        /// </summary>
        private const int GATT_BUSY = 132;
        private bool receiverRegistered = false;
        /// <summary>
        /// RequestMtu is only called on API level 21 or higher; below that, Mtu keeps whatever the
        /// connection data already held.
        /// </summary>
        private const int MTU_REQUEST_API_LEVEL = 21;
        private readonly Context context;
        private bool firstWriteSuccessful;
        /// <summary>
        /// Set by Close before Disconnect; the bonding waits in OnServicesDiscovered stop early
        /// once they see it.
        /// </summary>
        private bool connectionIsClosing = false;
        private BondingBroadcastReceiver bondingBroadcastReceiver;

        /// <summary>
        /// Constructor for ZebraBluetoothLeSocket Class. Takes in the macAddress.
        /// </summary>
        public ZebraBluetoothLeSocket(string macAddress, Context context, UUID dataFromPrinterUUID, UUID dataToPrinterUUID)
        {
            this.macAddress = macAddress;
            this.context = context;
            // DefaultAdapter is null on a device without Bluetooth. Connect then throws an
            // IOException, and Close returns before touching the reference count.
            this.bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

            PARSER_DATA_FROM_PRINTER_CHAR_UUID = dataFromPrinterUUID;
            PARSER_DATA_TO_PRINTER_CHAR_UUID = dataToPrinterUUID;
        }

        /// <summary>
        /// Only starts the request; the result arrives in OnMtuChanged, which Write polls for
        /// through WaitingForMtuToChange.
        /// </summary>
        private void RequestLargerMtu(BluetoothGatt gatt)
        {
            if ((int)Build.VERSION.SdkInt >= MTU_REQUEST_API_LEVEL)
            {
                gatt.RequestMtu(MAX_MTU_SIZE);
            }
        }

        /// <summary>
        /// Connects to the printer via BTLE.
        /// If the printer has no established BTLE connections, this will cause it to pair with this device.
        /// </summary>
        public void Connect()
        {
            if (context == null)
            {
                throw new IOException("Context is null. Set the context prior to calling Open.");
            }

            //To prevent trying to connect twice at the same time for 2 different sockets.
            lock (connectLock)
            {
                CURRENT_DATA_FROM_PRINTER_UUID = PARSER_DATA_FROM_PRINTER_CHAR_UUID;
                CURRENT_DATA_TO_PRINTER_UUID = PARSER_DATA_TO_PRINTER_CHAR_UUID;
                BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(macAddress);
                // No entry for this MAC means no socket has this printer open. It registers for
                // bond-state broadcasts, whose receiver may resend the indication descriptor, and
                // creates the shared entry.
                if (connectionData == null)
                {
                    var intentFilter = new IntentFilter(BluetoothDevice.ActionBondStateChanged);
                    bondingBroadcastReceiver = new BondingBroadcastReceiver(this);
                    context.RegisterReceiver(bondingBroadcastReceiver, intentFilter);
                    receiverRegistered = true;
                    connectionIsClosing = false;
                    BluetoothLeDeviceCollection.RecordConnectionData(this.macAddress);
                    connectionData = BluetoothLeDeviceCollection.FindConnectionData(this.macAddress);
                }
                else
                {
                    var gatt = connectionData.Gatt;
                    if (gatt == null)
                    {
                        throw new IOException("No bluetoothGatt found for connection.");
                    }

                    // Returns early only when this instance already holds a device that the system
                    // reports as connected. A socket that never opened the GATT itself has
                    // bluetoothDevice null and goes on to join the shared connection.
                    if (bluetoothDevice != null && ((BluetoothManager)context.GetSystemService(Context.BluetoothService)).GetConnectionState(bluetoothDevice, ProfileType.Gatt) == ProfileState.Connected)
                    {
                        return;
                    }
                }

                // Paired is reset on each Connect and only OnDescriptorWrite sets it again. The
                // channel's receive buffer is registered before discovery runs so that
                // OnCharacteristicChanged has somewhere to append.
                connectionData.Paired = false;
                connectionData.ChannelReadOutputStreamMap.Add(CURRENT_DATA_FROM_PRINTER_UUID, new BinaryWriter(new MemoryStream()));

                // Without an adapter this throws before any reference is counted, so the entry
                // recorded above holds no reference.
                if (bluetoothAdapter == null || macAddress == null)
                {
                    throw new IOException("Invalid Bluetooth Configuration");
                }

                var existingGatt = connectionData.Gatt;
                // Joining an open GATT counts one more reference and rediscovers services, so the
                // existing callback enables indications for the current channel UUIDs. This path
                // returns without waiting for Paired.
                if (existingGatt != null)
                {
                    BluetoothLeDeviceCollection.IncrementReferenceCount(this.macAddress);
                    existingGatt.DiscoverServices();
                }
                else
                {
                    var startTime = JavaSystem.CurrentTimeMillis();
                    bluetoothDevice = bluetoothAdapter.GetRemoteDevice(macAddress);
                    // autoConnect is false, so a direct connection is attempted. From here the
                    // callback drives discovery and descriptor setup.
                    var gattFromConnectGatt = this.bluetoothDevice.ConnectGatt(this.context, false, new BluetoothLeGattCallback(this));
                    // If ConnectGatt returns null, no Gatt is stored and no reference is counted;
                    // the wait below then ends in its connection timeout.
                    if (gattFromConnectGatt != null)
                    {
                        connectionData = BluetoothLeDeviceCollection.FindConnectionData(this.macAddress);
                        connectionData.Gatt = gattFromConnectGatt;
                        BluetoothLeDeviceCollection.IncrementReferenceCount(this.macAddress);
                    }

                    // wait for the characteristic that we need to be assigned, meaning we are connected successfully,
                    // or we timeout, determining we couldn't connect to the printer.
                    while (sendDataCharacteristic == null)
                    {
                        Sleeper.Sleep(1);
                        if (!gattSuccess)
                        {
                            throw new IOException("Bluetooth LE Gatt failed to Connect");
                        }
                        // On timeout, Close releases the reference taken above before the
                        // exception is thrown.
                        if (JavaSystem.CurrentTimeMillis() >= startTime + DEFAULT_CONNECTION_TIMEOUT_INTERVAL)
                        {
                            Close();
                            throw new IOException("Printer not found");
                        }
                    }

                    // wait for the device to be paired, meaning the display was confirmed on each device, or we timeout,
                    // assuming the passkey notification was missed.
                    startTime = JavaSystem.CurrentTimeMillis();
                    while (!connectionData.Paired)
                    {
                        Sleeper.Sleep(1);
                        if (!gattSuccess)
                        {
                            throw new IOException("Bluetooth LE Gatt failed to Connect");
                        }
                        if (JavaSystem.CurrentTimeMillis() >= startTime + DEFAULT_CONNECTION_TIMEOUT_INTERVAL)
                        {
                            Close();
                            throw new IOException("Passkey not entered");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes all the communication links created by the connect method.
        /// </summary>
        public void Close()
        {
            // receiverRegistered makes the receiver unregister at most once per registration, even
            // when Close runs again.
            if (this.receiverRegistered && this.context != null)
            {
                this.receiverRegistered = false;
                context.UnregisterReceiver(bondingBroadcastReceiver);
            }

            if (bluetoothAdapter == null)
            {
                return;
            }

            // Every Close releases one reference, including the calls made from the GATT callbacks
            // on failure. The printer link is only torn down when the count reaches zero.
            BluetoothLeDeviceCollection.DecrementReferenceCount(macAddress);

            if (BluetoothLeDeviceCollection.GetReferenceCount(macAddress) == 0)
            {
                bluetoothDevice = null;
                BluetoothLeDeviceConnectionData bluetoothLeConnectionData = BluetoothLeDeviceCollection.FindConnectionData(macAddress);
                if (bluetoothLeConnectionData == null)
                {
                    return;
                }

                var gatt = bluetoothLeConnectionData.Gatt;
                if (gatt != null)
                {
                    this.connectionIsClosing = true;
                    gatt.Disconnect();
                    var disconnectCallbackStartTime = JavaSystem.CurrentTimeMillis();
                    // Waits for OnConnectionStateChange to report Disconnected and remove the
                    // entry. After 1500 ms it removes the entry itself, which ends the loop.
                    while (BluetoothLeDeviceCollection.FindConnectionData(macAddress) != null)
                    {
                        if (JavaSystem.CurrentTimeMillis() >= disconnectCallbackStartTime + DEFAULT_CONNECTION_CLOSE_TIMEOUT_INTERVAL)
                        {
                            RemoveConnectionData();
                        }
                        Sleeper.Sleep(10);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a BinaryReader for reading bytes from the printer.
        /// </summary>
        public BinaryReader GetInputStream()
        {
            // the object we return *is* a stream
            return new BinaryReader(new BluetoothLeInputStream(this));
        }

        /// <summary>
        /// Returns a BinaryWriter for writing bytes to the printer.
        /// </summary>
        public BinaryWriter GetOutputStream()
        {
            // the object we return *is* a stream
            return new BinaryWriter(new BluetoothLeOutputStream(this));
        }

        /// <summary>
        /// Closes the shared Gatt and drops the MAC's entry, which is what Close waits for; a
        /// missing entry is skipped.
        /// </summary>
        private void RemoveConnectionData()
        {
            BluetoothLeDeviceConnectionData connectionData = BluetoothLeDeviceCollection.FindConnectionData(this.macAddress);
            if (connectionData != null)
            {
                connectionData.Gatt.Close();
                BluetoothLeDeviceCollection.RemoveConnectionData(this.macAddress);
            }
        }

        /// <summary>
        /// Receives GATT events for the connection opened by one socket and updates that socket's
        /// fields. Because the Gatt is shared, it keeps serving later sockets that join the same
        /// MAC address.
        /// </summary>
        private class BluetoothLeGattCallback : BluetoothGattCallback
        {
            private ZebraBluetoothLeSocket socket;

            public BluetoothLeGattCallback(ZebraBluetoothLeSocket socket)
            {
                this.socket = socket;
            }

            /// <summary>
            /// Success sets Paired, which ends the second wait in Connect. The busy status is
            /// treated as a failed connection and closes the socket; any other status does nothing.
            /// </summary>
            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
            {
                if (status == GattStatus.Success)
                {
                    // at this point the notification has been enabled on the notification characteristic, we want to note that
                    // in case the client tries to read the data before this event fires.
                    BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress).Paired = true;
                }
                else if ((int)status == GATT_BUSY)
                {
                    this.socket.gattSuccess = false;
                    this.socket.Close();
                }
            }

            /// <summary>
            /// Marks the chunk as finished whatever the status, which releases the wait in Write; a
            /// failed status is therefore not reported there.
            /// </summary>
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                var connection = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress);
                var writeFinishedMap = connection.ChannelWriteFinishedMap;
                writeFinishedMap[characteristic.Uuid] = true;
                base.OnCharacteristicWrite(gatt, characteristic, status);
            }

            /// <summary>
            /// Connected starts service discovery. Disconnected removes the shared entry, ending
            /// the wait in Close. Any state other than Connecting is treated as failure.
            /// </summary>
            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                if (newState == ProfileState.Connected)
                {
                    gatt.DiscoverServices();
                }
                else if (newState == ProfileState.Disconnected)
                {
                    this.socket.RemoveConnectionData();
                }
                else if (newState != ProfileState.Connecting)
                {
                    this.socket.gattSuccess = false;
                    this.socket.Close();
                }
                base.OnConnectionStateChange(gatt, status, newState);
            }

            /// <summary>
            /// Stores both characteristics, which ends the first wait in Connect. It then waits out
            /// any bonding in progress before writing the indication descriptor and enabling
            /// notification. Each of these waits stops as soon as Close has begun.
            /// </summary>
            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                if (status == GattStatus.Success)
                {
                    var parserService = gatt.GetService(PARSER_DATA_SERVICE_UUID);
                    if (parserService != null)
                    {
                        socket.sendDataCharacteristic = parserService.GetCharacteristic(CURRENT_DATA_TO_PRINTER_UUID);
                        socket.receiveDataCharacteristic = parserService.GetCharacteristic(CURRENT_DATA_FROM_PRINTER_UUID);
                        while (gatt.Device.BondState == Bond.Bonding)
                        {
                            Sleeper.Sleep(10);
                            if (this.socket.connectionIsClosing)
                            {
                                return;
                            }
                        }
                        var gattDescriptor = this.socket.receiveDataCharacteristic.GetDescriptor(DATA_NOTIFICATION_UUID);
                        gattDescriptor.SetValue(BluetoothGattDescriptor.EnableIndicationValue.ToArray());
                        // If the descriptor write cannot start while bonding is under way, it
                        // waits for bonding to end and carries on, leaving
                        // BondingBroadcastReceiver to retry the write once the bond is made. If it
                        // cannot start otherwise, the connection fails.
                        this.socket.firstWriteSuccessful = gatt.WriteDescriptor(gattDescriptor);
                        if (!this.socket.firstWriteSuccessful)
                        {
                            if (gatt.Device.BondState == Bond.Bonding)
                            {
                                do
                                {
                                    Sleeper.Sleep(10);
                                    if (this.socket.connectionIsClosing)
                                    {
                                        return;
                                    }
                                }
                                while (gatt.Device.BondState == Bond.Bonding);
                            }
                            else
                            {
                                this.socket.gattSuccess = false;
                                this.socket.Close();
                                return;
                            }
                        }
                        else
                        {
                            while (gatt.Device.BondState == Bond.Bonding)
                            {
                                Sleeper.Sleep(10);
                                if (this.socket.connectionIsClosing)
                                {
                                    return;
                                }
                            }
                        }

                        // Notification is enabled even while the descriptor write is still
                        // pending; Paired is only set later, by OnDescriptorWrite.
                        gatt.SetCharacteristicNotification(this.socket.receiveDataCharacteristic, true);

                        this.socket.gattSuccess = true;
                    }
                    else
                    {
                        this.socket.gattSuccess = false;
                        this.socket.Close();
                    }
                }
                else
                {
                    this.socket.gattSuccess = false;
                    this.socket.Close();
                }
            }

            /// <summary>
            /// Appends each value to its channel's buffer under the writer lock that the input
            /// stream also takes. Values for channels with no buffer, or after the entry is
            /// removed, are dropped. Any exception is swallowed, so the callback never throws.
            /// </summary>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                try
                {
                    BluetoothLeDeviceConnectionData connection = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress);
                    if (connection != null && connection.ChannelReadOutputStreamMap.ContainsKey(characteristic.Uuid))
                    {
                        var writer = connection.ChannelReadOutputStreamMap[characteristic.Uuid];
                        lock (writer)
                        {
                            writer.Write(characteristic.GetValue());
                        }
                     }
                }
                catch
                {

                }
            }

            /// <summary>
            /// Stores the usable chunk size, so 515 reported becomes 512, and clears the flag that
            /// the first write polls; status is not checked.
            /// </summary>
            public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
            {
                BluetoothLeDeviceConnectionData connection = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress);
                connection.Mtu = mtu - MTU_OFFSET;
                connection.WaitingForMtuToChange = false;
            }
        }

        /// <summary>
        /// Watches system bond-state broadcasts for this socket's MAC address. Once bonded, it
        /// retries the indication descriptor write if the connection is not Paired yet, and fails
        /// the connection if that write cannot start.
        /// </summary>
        private class BondingBroadcastReceiver : BroadcastReceiver
        {
            private ZebraBluetoothLeSocket socket = null;

            public BondingBroadcastReceiver(ZebraBluetoothLeSocket socket)
            {
                this.socket = socket;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                int state = intent.GetIntExtra(BluetoothDevice.ExtraBondState, -1);
                if (device != null)
                {
                    if (device.Address.Equals(this.socket.macAddress) == false)
                    {
                        return;
                    }

                    if (state == (int)Bond.Bonded)
                    {
                        // after a device bonds, the notification may need to be re-sent.
                        Sleeper.Sleep(1000);
                        var connection = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress);
                        // Skips the retry when an earlier descriptor write already succeeded, when
                        // the entry is gone, or when discovery has not yet found the receive
                        // characteristic.
                        if (connection != null && connection.Paired == false && this.socket.receiveDataCharacteristic != null)
                        {
                            var descriptor = this.socket.receiveDataCharacteristic.GetDescriptor(DATA_NOTIFICATION_UUID);
                            if (descriptor != null)
                            {
                                descriptor.SetValue(BluetoothGattDescriptor.EnableIndicationValue.ToArray());
                                var writeSuccessful = BluetoothLeDeviceCollection.FindConnectionData(this.socket.macAddress).Gatt.WriteDescriptor(descriptor);
                                if (writeSuccessful == false)
                                {
                                    this.socket.gattSuccess = false;
                                    this.socket.Close();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
