/*
 * Holds the state of one BLE device connection: its BluetoothGatt, a pairing flag, an MTU, and two
 * maps keyed by characteristic UUID, one of write-finished flags and one of BinaryWriters. The
 * flags WaitingForMtuToChange and FirstWriteForThisChannel are read and written under a lock,
 * while the other properties are plain auto-properties.
 */
using System.Collections.Generic;
using Android.Bluetooth;
using Java.Util;
using System.IO;

namespace Zebra.Sdk.Comm.Internal.Btle
{
    internal class BluetoothLeDeviceConnectionData
    {
        /// <summary>
        /// The lock is static, so every instance shares this one object, and flag access for one
        /// device waits on flag access for all the others.
        /// </summary>
        private static readonly object syncLock = new object();

        private bool waitingForMtuChanged;
        private bool firstWriteForThisChannel;

        /// <summary>
        /// Creates an entry with no GATT that is marked as not paired, with the same defaults as
        /// the full constructor.
        /// </summary>
        public BluetoothLeDeviceConnectionData() : this(null, false) { }

        public BluetoothLeDeviceConnectionData(BluetoothGatt gatt, bool paired)
        {
            this.Gatt = gatt;
            this.Paired = paired;
            // A new entry starts out waiting for an MTU change and ready for a first write, and
            // Mtu holds 20 until it is assigned.
            this.WaitingForMtuToChange = true;
            this.FirstWriteForThisChannel = true;
            this.Mtu = 20;
            this.ChannelWriteFinishedMap = new Dictionary<UUID, bool>();
            this.ChannelReadOutputStreamMap = new Dictionary<UUID, BinaryWriter>();
        }

        public BluetoothGatt Gatt { get; set; }
        public Dictionary<UUID, bool> ChannelWriteFinishedMap { get; set; }
        public Dictionary<UUID, BinaryWriter> ChannelReadOutputStreamMap { get; set; }
        public bool Paired { get; set; }
        public int Mtu { get; set; }

        public bool WaitingForMtuToChange
        {
            get
            {
                lock (syncLock)
                {
                    return waitingForMtuChanged;
                }
            }
            set
            {
                lock (syncLock)
                {
                    waitingForMtuChanged = value;
                }
            }
        }

        public bool FirstWriteForThisChannel
        {
            get
            {
                lock (syncLock)
                {
                    return firstWriteForThisChannel;
                }
            }
            set
            {
                lock (syncLock)
                {
                    firstWriteForThisChannel = value;
                }
            }
        }
    }
}
