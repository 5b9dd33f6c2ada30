namespace Zebra.Sdk.Comm.Internal
{
    using System;
    using System.Text;

    /// <summary>Declares static methods related to Bluetooth connections.</summary>
    internal static class BluetoothHelper
    {
        /// <summary>
        /// Format a String into a MAC address with proper formatting.
        /// </summary>
        /// <remarks><para>
        /// Format the Bluetooth MAC address in the form: 00:01:02:03:04:05
        /// </para></remarks>
        internal static String FormatMacAddress(String initialMacAddress)
        {
            // Null passes through unchanged instead of throwing.
            if (initialMacAddress == null)
            {
                return null;
            }

            initialMacAddress = initialMacAddress.Trim();

            StringBuilder sb = new StringBuilder();

            // Only a bare 12-character string is split into pairs, so "000102030405" becomes
            // "00:01:02:03:04:05"; any other length is kept as given and only upper-cased.
            if (initialMacAddress.Length == 12)
            {
                sb.Append(initialMacAddress.Substring(0, 2));
                sb.Append(":");
                sb.Append(initialMacAddress.Substring(2, 2));
                sb.Append(":");
                sb.Append(initialMacAddress.Substring(4, 2));
                sb.Append(":");
                sb.Append(initialMacAddress.Substring(6, 2));
                sb.Append(":");
                sb.Append(initialMacAddress.Substring(8, 2));
                sb.Append(":");
                sb.Append(initialMacAddress.Substring(10, 2));
            }
            else
            {
                sb.Append(initialMacAddress);
            }

            return sb.ToString().ToUpper();
        }

        /// <summary>Converts a MAC address to a <see cref="UInt64" />.</summary>
        /// <param name="macAddress">The MAC address.</param>
        /// <returns>The MAC address as an unsigned long.</returns>
        internal static UInt64 ConvertMacAddressToUlong(string macAddress)
        {
            // "00:01:02:03:04:05" becomes hex "000102030405", parsed as 0x000102030405; a non-hex
            // string throws FormatException.
            string hex = macAddress.Replace(":", "");
            return Convert.ToUInt64(hex, 16);
        }
    }
}
