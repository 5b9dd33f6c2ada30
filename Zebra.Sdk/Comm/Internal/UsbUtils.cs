/*
 * Helpers for USB printer identification that work on a string-keyed attribute map. The map is
 * filled from the device's symbolic name and from its semicolon-separated device ID string. Its
 * MFG and CMD entries then decide whether the printer is treated as a card or ZMotif printer. A
 * ZMotif serial number packed as bits in an integer is unpacked into readable form.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Text;

    /// <summary>Declares static helper methods related to connecting to USB devices.</summary>
    internal class UsbUtils
    {
        /// <summary>Checks if the connection is a card printer.</summary>
        /// <param name="connectionAttributes">The connection attributes.</param>
        /// <returns>If the connection is a card printer or not.</returns>
        internal static bool IsCardPrinter(Dictionary<String, String> connectionAttributes)
        {
            // Returns true only when an MFG entry exists and either contains "card" in any case,
            // or the CMD entry equals "zmotif", ignoring case and surrounding spaces. A zmotif CMD
            // with no MFG entry gives false.
            bool retVal = false;

            String cmdList = "";
            if (connectionAttributes.ContainsKey("CMD"))
            {
                cmdList = connectionAttributes["CMD"];
            }

            if (connectionAttributes.ContainsKey("MFG"))
            {
                String mfg = connectionAttributes["MFG"].ToLower();
                if (mfg.Contains("card") || cmdList.Trim().Equals("zmotif", StringComparison.OrdinalIgnoreCase))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>Checks if the connection is a ZMotif printer.</summary>
        /// <param name="connectionAttributes">The connection attributes.</param>
        /// <returns>If the connection is a ZMotif printer.</returns>
        internal static bool IsZMotifPrinter(OrderedDictionary connectionAttributes)
        {
            bool retVal = false;

            String cmdList = "";
            if (connectionAttributes.Contains("CMD"))
            {
                cmdList = (String)connectionAttributes["CMD"];
            }

            if (connectionAttributes.Contains("MFG"))
            {
                String mfg = (String)connectionAttributes["MFG"];
                // Unlike IsCardPrinter, the manufacturer must match the whole fixed name here,
                // ignoring case and surrounding spaces, rather than just contain a word.
                if (mfg.Trim().Equals("zebra digital card printer", StringComparison.OrdinalIgnoreCase) ||
                        cmdList.Trim().Equals("zmotif", StringComparison.OrdinalIgnoreCase))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>Adds the symbolic name attributes to the device map.</summary>
        /// <param name="symbolicName">The symbolic name.</param>
        /// <param name="map">The device map.</param>
        internal static void AddSymbolicNameAttributesToMap(String symbolicName, OrderedDictionary map)
        {
            String serialNumber = GetSerialNumberFromSymbolicName(symbolicName);

            // OrderedDictionary.Add throws on an existing key, so each key is set through the
            // indexer when present and added otherwise. The same pattern repeats below.
            if (map.Contains("SERIAL_NUMBER"))
            {
                map["SERIAL_NUMBER"] = serialNumber;
            }
            else
            {
                // The serial number may be empty here; a later serial entry from the device ID
                // string can still replace it.
                map.Add("SERIAL_NUMBER", serialNumber);
            }

            if (map.Contains("ADDRESS"))
            {
                map["ADDRESS"] = symbolicName;
            }
            else
            {
                map.Add("ADDRESS", symbolicName);
            }
        }

        private static String GetSerialNumberFromSymbolicName(String symbolicName)
        {
            String serialNumber = String.Empty;

            // The search for '#' starts at index 8, so the name must be longer than 8 characters.
            // For "abcdefgh#SN123#x", serialStart is 8 and serialEnd is 14, and the text between
            // them, "SN123", is the serial number. With no second '#', the result stays empty.
            if (!String.IsNullOrEmpty(symbolicName) && symbolicName.Length > 8)
            {
                int serialStart = symbolicName.IndexOf("#", 8);
                int serialEnd = symbolicName.IndexOf("#", serialStart + 1);
                if (serialStart > -1 && serialEnd > 0)
                {
                    serialNumber = symbolicName.Substring(serialStart + 1, serialEnd - (serialStart + 1));
                }
            }

            return serialNumber;
        }

        /// <summary>Adds the device IDs to the device map.</summary>
        /// <param name="map">The device map.</param>
        /// <param name="deviceId">The device ID.</param>
        internal static void AddDeviceIdAttributesToMap(OrderedDictionary map, String deviceId)
        {

            // Tokens are KEY:value pairs split on ';'. Only the text between the first and second
            // ':' is kept, trimmed, and keys are matched exactly as written, case and spaces
            // included. For "MDL:abc;CMD:xyz;", the map gets MODEL=abc and CMD=xyz; the empty last
            // token has no ':' and is skipped.
            String[] deviceIdTokens = deviceId.Split(';');
            foreach (String token in deviceIdTokens)
            {
                String[] keyValue = token.Split(':');

                if (keyValue.Length > 1)
                {
                    String key = keyValue[0];
                    String value = keyValue[1].Trim();
                    // Each long and short key name feeds one map key, so a later token overwrites
                    // an earlier one. Unknown keys are ignored.
                    switch (key)
                    {
                        case "MFG":
                        case "MANUFACTURER":
                            if (map.Contains("MFG"))
                            {
                                map["MFG"] = value;
                            }
                            else
                            {
                                map.Add("MFG", value);
                            }
                            break;

                        case "MDL":
                        case "MODEL":
                            if (map.Contains("MODEL"))
                            {
                                map["MODEL"] = value;
                            }
                            else
                            {
                                map.Add("MODEL", value);
                            }
                            break;

                        case "CMD":
                        case "COMMAND SET":
                            if (map.Contains("CMD"))
                            {
                                map["CMD"] = value;
                            }
                            else
                            {
                                map.Add("CMD", value);
                            }
                            break;

                        case "SN":
                        case "SERIAL NUMBER":
                            if (map.Contains("SERIAL_NUMBER"))
                            {
                                map["SERIAL_NUMBER"] = value;
                            }
                            else
                            {
                                map.Add("SERIAL_NUMBER", value);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>Decodes a ZMotif serial number.</summary>
        /// <param name="serialNumber">The serial number from the device.</param>
        /// <returns>Decoded serial number or serial number provided if decoding fails.</returns>
        internal static String DecodeZmotifSerialNumber(String serialNumber)
        {
            StringBuilder strBuffer = new StringBuilder();
            int serNum = 0;

            try
            {
                // A null or non-integer serial number, or one outside the Int32 range, is returned
                // unchanged.
                serNum = Int32.Parse(serialNumber, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return serialNumber;
            }

            StringBuilder strBufSection4 = new StringBuilder();

            // The integer is read as four bit fields, from high to low. Bits 31 to 25 (seven bits)
            // pick a three-character prefix from the table below; a value outside 1 to 12 returns
            // the input unchanged.
            for (int chr = 31; chr >= 25; chr--)
            {
                // Each step appends one bit as "0" or "1", so the string holds the field in
                // binary, which is parsed back with base 2.
                strBufSection4.Append(Convert.ToString((serNum >> chr) & 1, 2));
            }

            int section4 = Convert.ToInt32(strBufSection4.ToString(), 2);
            switch (section4)
            {
                case 1:
                    strBuffer.Append("06A");
                    break;
                case 2:
                    strBuffer.Append("06C");
                    break;
                case 3:
                    strBuffer.Append("06J");
                    break;
                case 4:
                    strBuffer.Append("10A");
                    break;
                case 5:
                    strBuffer.Append("10C");
                    break;
                case 6:
                    strBuffer.Append("10J");
                    break;
                case 7:
                    strBuffer.Append("12A");
                    break;
                case 8:
                    strBuffer.Append("12C");
                    break;
                case 9:
                    strBuffer.Append("12J");
                    break;
                case 0xa:
                    strBuffer.Append("Z9J");
                    break;
                case 0xb:
                    strBuffer.Append("C1J");
                    break;
                case 0xc:
                    strBuffer.Append("C3J");
                    break;
                default:
                    return serialNumber;
            }

            strBufSection4 = new StringBuilder();
            // Bits 24 to 19, and then bits 18 to 13, each give a value from 0 to 63, written as
            // two digits with a leading zero below 10.
            for (int chr = 24; chr >= 19; chr--)
            {
                strBufSection4.Append(Convert.ToString((serNum >> chr) & 1, 2));
            }

            section4 = Convert.ToInt32(strBufSection4.ToString(), 2);
            if (section4 < 10)
            {
                strBuffer.Append("0");
            }
            strBuffer = strBuffer.Append(Convert.ToString(section4, CultureInfo.CurrentCulture));

            strBufSection4 = new StringBuilder();
            for (int chr = 18; chr >= 13; chr--)
            {
                strBufSection4.Append(Convert.ToString((serNum >> chr) & 1, 2));
            }

            section4 = Convert.ToInt32(strBufSection4.ToString(), 2);
            if (section4 < 10)
            {
                strBuffer.Append("0");
            }
            strBuffer = strBuffer.Append(Convert.ToString(section4, CultureInfo.CurrentCulture));

            strBufSection4 = new StringBuilder();

            // Bits 12 to 0 give a value from 0 to 8191. A literal "0" is written first, then the
            // value padded with zeros to four digits, so this part is always five characters.
            for (int chr = 12; chr >= 0; chr--)
            {
                strBufSection4.Append(Convert.ToString((serNum >> chr) & 1, 2));
            }

            section4 = Convert.ToInt32(strBufSection4.ToString(), 2);

            strBuffer.Append("0");

            String lastSection = Convert.ToString(section4, CultureInfo.CurrentCulture);
            int padLen = lastSection.Length;
            while (padLen < 4)
            {
                strBuffer.Append("0");
                padLen++;
            }

            strBuffer.Append(lastSection);

            // For example, 36274218 has fields 1, 5, 12 and 42 and decodes to "06A" + "05" + "12"
            // + "00042", giving "06A051200042".
            return strBuffer.ToString();
        }
    }
}
