/*
 * Splits a URL's query part into key and value pairs by '&' and '=', with no URL decoding. A null
 * URL or one with no '?' gives an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zebra.Sdk.Printer.Discovery
{
    public class ZebraUrlParser
    {
        public Dictionary<string, string> GetVariables(string url)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (url != null)
            {
                // Only text between the first and second '?' is read; "a?x=1?y=2" yields just x=1.
                string[] baseSplit = url.Trim().Split('?');
                if (baseSplit.Count() >= 2)
                {
                    string urlVariables = baseSplit[1];
                    string[] variables = urlVariables.Split('&');
                    foreach (string variable in variables)
                    {
                        string[] keyvalue = variable.Split('=');
                        // Items without exactly one '=', such as "flag" or "k=a=b", are dropped.
                        if (keyvalue.Count() == 2)
                        {
                            // A key repeated in the query keeps its last value.
                            result[keyvalue[0]] = keyvalue[1];
                        }
                    }
                }
            }
            return result;
        }
    }
}
