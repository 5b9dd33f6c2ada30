/*
 * Keeps process-wide BLE state per MAC address in two static dictionaries shared by all instances.
 * One maps an address to its BluetoothLeDeviceConnectionData, the other to a reference count.
 * Record calls overwrite any earlier entry for the address. Counts start at 0 and never go below
 * 0. RemoveConnectionData drops both entries.
 */
using System;
using System.Collections.Generic;
using Android.Bluetooth;

namespace Zebra.Sdk.Comm.Internal
{
    internal class BluetoothLeDeviceCollection
    {
        private static Dictionary<string, BluetoothLeDeviceConnectionData> gattMap = new Dictionary<string, BluetoothLeDeviceConnectionData>();
        private static Dictionary<string, int> referenceCounts = new Dictionary<string, int>();

        public BluetoothLeDeviceCollection()
        {
        }

        public static BluetoothLeDeviceConnectionData? FindConnectionData(String macAddress)
        {
            // Keys are compared as plain strings, so the same address in different letter case
            // gives separate entries.
            if (gattMap.ContainsKey(macAddress))
            {
                return gattMap[macAddress];
            }

            return null;
        }

        public static void RecordConnectionData(String macAddress, BluetoothGatt gatt, bool paired)
        {
            gattMap[macAddress] = new BluetoothLeDeviceConnectionData(gatt, paired);
        }

        public static void RecordConnectionData(String macAddress)
        {
            // Creates data with no GATT and Paired false, replacing any existing entry.
            gattMap[macAddress] = new BluetoothLeDeviceConnectionData();
        }

        public static void IncrementReferenceCount(String macAddress)
        {
            int refCount = GetReferenceCount(macAddress);
            referenceCounts[macAddress] = refCount + 1;
        }

        public static void DecrementReferenceCount(String macAddress)
        {
            // Decrementing clamps at zero: a count of 0, or an unknown address, stores 0. For
            // example 1 → 0, and 0 → 0 again.
            int refCount = GetReferenceCount(macAddress);
            int newCount = 0;
            if (refCount > 0)
            {
                newCount = refCount - 1;
            }

            referenceCounts[macAddress] = newCount;
        }

        public static int GetReferenceCount(String macAddress)
        {
            if (referenceCounts.ContainsKey(macAddress))
            {
                return referenceCounts[macAddress];
            }
            else
            {
                return 0;
            }
        }

        public static void RemoveConnectionData(String macAddress)
        {
            gattMap.Remove(macAddress);
            // Removing also resets the count, so a later GetReferenceCount returns 0.
            referenceCounts.Remove(macAddress);
        }
    }
}
