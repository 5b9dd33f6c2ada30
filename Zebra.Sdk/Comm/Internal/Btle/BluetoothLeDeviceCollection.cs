/*
 * Keeps two process-wide static tables keyed by a MAC address string: per-device BLE connection
 * data and a count of users of that device. Callers record data once per address, look it up, move
 * the count up and down, and drop both entries together. The tables are filled independently, so
 * an address can have a count but no data, or data with a count of zero.
 */
using Android.Bluetooth;
using System.Collections.Generic;

namespace Zebra.Sdk.Comm.Internal.Btle
{
    internal class BluetoothLeDeviceCollection
    {
        private static Dictionary<string, BluetoothLeDeviceConnectionData> gattMap = new Dictionary<string, BluetoothLeDeviceConnectionData>();
        private static Dictionary<string, int> referenceCounts = new Dictionary<string, int>();

        public BluetoothLeDeviceCollection()
        {

        }

        /// <summary>
        /// Returns null rather than throwing when no data was recorded for the address.
        /// </summary>
        public static BluetoothLeDeviceConnectionData FindConnectionData(string macAddress)
        {
            if (gattMap.ContainsKey(macAddress))
            {
                return gattMap[macAddress];
            }
            else
                return null;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the address is already present, so an earlier
        /// entry has to be removed first; the overload below behaves the same way.
        /// </summary>
        public static void RecordConnectionData(string macAddress, BluetoothGatt gatt, bool paired)
        {
            gattMap.Add(macAddress, new BluetoothLeDeviceConnectionData(gatt, paired));
        }

        public static void RecordConnectionData(string macAddress)
        {
            gattMap.Add(macAddress, new BluetoothLeDeviceConnectionData());
        }

        public static void IncrementReferenceCount(string macAddress)
        {
            var currentCount = GetReferenceCount(macAddress);
            referenceCounts[macAddress] = currentCount + 1;
        }

        /// <summary>
        /// The count stops at zero and the entry is kept: a count of 3 becomes 2, and a count of 0,
        /// or an unknown address, is stored as 0.
        /// </summary>
        public static void DecrementReferenceCount(string macAddress)
        {
            var currentCount = GetReferenceCount(macAddress);
            var newCount = 0;
            if (currentCount > 0)
            {
                newCount = currentCount - 1;
            }

            referenceCounts[macAddress] = newCount;
        }

        public static int GetReferenceCount(string macAddress)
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

        /// <summary>
        /// Clears both tables for the address; an address that is absent from either table is
        /// ignored there.
        /// </summary>
        public static void RemoveConnectionData(string macAddress)
        {
            gattMap.Remove(macAddress);
            referenceCounts.Remove(macAddress);
        }
    }
}
