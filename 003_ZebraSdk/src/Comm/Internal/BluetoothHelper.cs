using System;
using System.Text;

namespace Zebra.Sdk.Comm.Internal
{
    internal static class BluetoothHelper
    {
        /// <summary>
        /// Twelve characters after trimming get a colon after every pair, e.g. "aabbccddeeff"
        /// becomes "AA:BB:CC:DD:EE:FF"; other lengths are only upper-cased, and null returns null.
        /// </summary>
        internal static String? FormatMacAddress(String? initialMacAddress)
        {
            if (initialMacAddress == null)
            {
                return null;
            }

            initialMacAddress = initialMacAddress.Trim();
            StringBuilder formattedMacAddress = new StringBuilder();

            if (initialMacAddress.Length == 12)
            {
                formattedMacAddress.Append(initialMacAddress.Substring(0, 2));
                formattedMacAddress.Append(":");
                formattedMacAddress.Append(initialMacAddress.Substring(2, 2));
                formattedMacAddress.Append(":");
                formattedMacAddress.Append(initialMacAddress.Substring(4, 2));
                formattedMacAddress.Append(":");
                formattedMacAddress.Append(initialMacAddress.Substring(6, 2));
                formattedMacAddress.Append(":");
                formattedMacAddress.Append(initialMacAddress.Substring(8, 2));
                formattedMacAddress.Append(":");
                formattedMacAddress.Append(initialMacAddress.Substring(10, 2));
            }
            else
            {
                formattedMacAddress.Append(initialMacAddress);
            }

            return formattedMacAddress.ToString().ToUpper();
        }

        /// <summary>
        /// Colons are removed and the rest is read as hex, e.g. "00:00:00:00:01:0A" becomes 266; a
        /// non-hex string throws FormatException.
        /// </summary>
        internal static UInt64 ConvertMacAddressToUlong(String macAddress)
        {
            var mac = macAddress.Replace(":", "");
            return Convert.ToUInt64(mac, 16);
        }
    }

    internal class BluetoothUuids
    {
        public BluetoothUuids() { }

        internal static readonly String STATUS_CHANNEL_ID = "AEB33570-0B7B-11E3-8FFD-0800200C9A66";
        internal static readonly String PRINTING_CHANNEL_ID = "00001101-0000-1000-8000-00805F9B34FB";
    }
}
