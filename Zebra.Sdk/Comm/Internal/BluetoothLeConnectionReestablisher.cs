/*
 * Rebuilds a lost BluetoothLeConnection and reports the printer once it answers.
 * ReestablishConnection copies the old connection's MAC, both timeouts and its context into a new
 * connection. It waits through the base class helper and then hands the handler a Link-OS printer
 * built on that new connection, together with the helper's returned string.
 */
using System;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer;

namespace Zebra.Sdk.Comm.Internal
{
    internal class BluetoothLeConnectionReestablisher : ConnectionReestablisherBase, ConnectionReestablisher
    {
        public BluetoothLeConnectionReestablisher(BluetoothLeConnection connection, long thresholdTime) : base(connection, thresholdTime)
        {
        }

        public override void ReestablishConnection(PrinterReconnectionHandler handler)
        {
            // The cast relies on the constructor accepting only a BluetoothLeConnection. The
            // context is copied too, so the new connector gets the same Android context as before.
            BluetoothLeConnection prevConnection = (BluetoothLeConnection)zebraPrinterConnection;
            String macAddress = prevConnection.MACAddress;
            int mSecMaxTimeoutForRead = prevConnection.MaxTimeoutForRead;
            int mSecTimeToWaitForMoreData = prevConnection.TimeToWaitForMoreData;
            Android.Content.Context context = prevConnection.Context;
            BluetoothLeConnection bluetoothLeConnection = new BluetoothLeConnection(macAddress, mSecMaxTimeoutForRead, mSecTimeToWaitForMoreData, context);
            String fwVer = WaitForPrinterToComeOnlineViaSgdAndGetFwVer(bluetoothLeConnection);

            ZebraPrinterLinkOs zebraPrinterLinkOs = ZebraPrinterFactory.CreateLinkOsPrinter(ZebraPrinterFactory.GetInstance(bluetoothLeConnection));
            handler.PrinterOnline(zebraPrinterLinkOs, fwVer);
        }
    }
}
