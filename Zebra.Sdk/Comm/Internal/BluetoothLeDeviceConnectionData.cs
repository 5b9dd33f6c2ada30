/*
 * Holds per-device BLE state: the GATT handle, pairing flag, MTU and two per-channel dictionaries,
 * one of write-finished flags by UUID and one of read output writers by string key. New data
 * starts waiting for an MTU change, marked as first write, with an MTU of 20. The two flags are
 * read and written under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Bluetooth;
using Java.Util;

namespace Zebra.Sdk.Comm.Internal
{
    internal class BluetoothLeDeviceConnectionData
    {
        /// <summary>
        /// The lock is static, so every instance shares it. Flag access on one device briefly
        /// blocks flag access on all others.
        /// </summary>
        private static readonly Object syncLock = new Object();
        private bool waitingForMtuChanged, firstWriteForThisChannel;

        /// <summary>
        /// Gives null Gatt and Paired false, with the same MTU, flags and empty dictionaries as the
        /// other constructor.
        /// </summary>
        public BluetoothLeDeviceConnectionData() : this(null, false)
        {
        }

        public BluetoothLeDeviceConnectionData(BluetoothGatt gatt, bool paired)
        {
            Gatt = gatt;
            Paired = paired;
            WaitingForMtuToChange = true;
            FirstWriteForThisChannel = true;
            Mtu = 20;
            ChannelWriteFinishedMap = new Dictionary<UUID, bool>();
            ChannelReadOutputStreamMap = new Dictionary<string, BinaryWriter>();
        }

        public BluetoothGatt? Gatt { get; set; }
        public Dictionary<UUID, bool> ChannelWriteFinishedMap { get; set; }
        public Dictionary<String, BinaryWriter> ChannelReadOutputStreamMap { get; set; }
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
