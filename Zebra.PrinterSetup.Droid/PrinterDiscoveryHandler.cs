/*
 * Wraps another discovery handler and passes on only those found printers whose hardware address,
 * with colons removed and upper-cased, is in the given address list. The finished and error
 * callbacks are forwarded unchanged.
 */
using System;
using System.Collections.Generic;
using Zebra.Sdk.Printer.Discovery;

namespace Zebra.PrinterSetup.Droid
{
    internal class PrinterDiscoveryHandler : DiscoveryHandler
    {
        private DiscoveryHandler discoveryHandler;
        private List<string> addressList = new List<string>();

        public PrinterDiscoveryHandler(
            List<string> addressList,
            DiscoveryHandler discoveryHandler)
        {
            // The caller's list object is kept by reference, so later changes to it affect which
            // printers pass the filter.
            this.addressList = addressList;
            this.discoveryHandler = discoveryHandler;
        }

        public void FoundPrinter(DiscoveredPrinter printer)
        {
            // Entries in the list must already be in normalized form, for example
            // "ac:3f:a4:01:02:03" only matches the entry "AC3FA4010203".
            if (addressList.Contains(printer.DiscoveryDataMap["HARDWARE_ADDRESS"].Replace(":", "").ToUpper()))
            {
                discoveryHandler.FoundPrinter(printer);
            }
        }

        public void DiscoveryFinished()
        {
            discoveryHandler.DiscoveryFinished();
        }

        public void DiscoveryError(string message)
        {
            discoveryHandler.DiscoveryError(message);
        }
    }
}
