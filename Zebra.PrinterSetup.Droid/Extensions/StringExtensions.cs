/*
 * Helpers for reading addresses out of a URL query string: GetVariables splits the query into a
 * key/value map, GetAddress reads one key from that map and upper-cases it, and
 * FormatBluetoothAddress puts colons into a 12-character address.
 */
using System;
using System.Collections.Generic;

namespace Zebra.PrinterSetup.Droid.Extensions
{
    public static class StringExtensions
    {
        public static string FormatBluetoothAddress(this string bluetoothAddress)
        {
            // Only a 12-character string is split into six pairs, e.g. 00074D123ABC becomes
            // 00:07:4D:12:3A:BC; any other length comes back unchanged.
            if (bluetoothAddress.Length == 12)
            {
                return bluetoothAddress.Substring(0,2) + ":" + 
                       bluetoothAddress.Substring(2,2) + ":" +
                       bluetoothAddress.Substring(4,2) + ":" +
                       bluetoothAddress.Substring(6,2) + ":" +
                       bluetoothAddress.Substring(8,2) + ":" +
                       bluetoothAddress.Substring(10);
            }

            return bluetoothAddress;
        }

        public static string GetAddress(this string key, Dictionary<string, string> variables)
        {
            string address = null;
            // Returns null when the key is missing or its value is twelve zeros; otherwise the
            // value upper-cased but without colons.
            if (variables.ContainsKey(key))
            {
                var bluetoothAddress = variables[key];

                if (!bluetoothAddress.Equals("000000000000"))
                {
                    address = bluetoothAddress.ToUpper();
                }
            }

            return address;
        }

        public static Dictionary<string, string> GetVariables(this string url)
        {
            var dict = new Dictionary<string, string>();

            if (url != null)
            {
                // Only the text between the first and second '?' is read, and values are not
                // URL-decoded; e.g. "x?a=1&b=2" gives a=1 and b=2, and a URL with no '?' gives an
                // empty map.
                var urlNoParams = url.Trim().Split('?');

                if (urlNoParams.Length >= 2)
                {
                    var queryString = urlNoParams[1];

                    var queryStringArray = queryString.Split('&');

                    foreach (var queryStringPart in queryStringArray)
                    {
                        var variableValue = queryStringPart.Split('=');

                        // Parts without exactly one '=' are skipped. A repeated key keeps its
                        // last value.
                        if (variableValue.Length == 2)
                        {
                            dict[variableValue[0]] = variableValue[1];
                        }
                    }
                }
            }

            return dict;
        }
    }
}
