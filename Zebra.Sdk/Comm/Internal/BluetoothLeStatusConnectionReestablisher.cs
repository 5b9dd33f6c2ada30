/*
 * Rebuilds a lost BluetoothLeStatusConnection. It copies the old connection's MAC, read timeouts
 * and context into a new status connection. Once the base class wait helper returns, the handler
 * receives a Link-OS printer created on that connection together with the helper's string.
 */
using System;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer;

namespace Zebra.Sdk.Comm.Internal
{
    internal class BluetoothLeStatusConnectionReestablisher : ConnectionReestablisherBase, ConnectionReestablisher
    {
        public BluetoothLeStatusConnectionReestablisher(BluetoothLeStatusConnection connection, long thresholdTime) : base(connection, thresholdTime)
        {
        }

        public override void ReestablishConnection(PrinterReconnectionHandler handler)
        {
            // The cast is valid because only a BluetoothLeStatusConnection is accepted by the
            // constructor. A status connection is rebuilt, not a data one, so the reopened link
            // uses the status characteristics.
            BluetoothLeStatusConnection prevConnection = (BluetoothLeStatusConnection)zebraPrinterConnection;
            String macAddress = prevConnection.MACAddress;
            int mSecMaxTimeoutForRead = prevConnection.MaxTimeoutForRead;
            int mSecTimeToWaitForMoreData = prevConnection.TimeToWaitForMoreData;
            Android.Content.Context context = prevConnection.Context;
            BluetoothLeStatusConnection bluetoothLeConnection = new BluetoothLeStatusConnection(macAddress, mSecMaxTimeoutForRead, mSecTimeToWaitForMoreData, context);
            String fwVer = WaitForPrinterToComeOnlineViaSgdAndGetFwVer(bluetoothLeConnection);

            ZebraPrinterLinkOs zebraPrinterLinkOs = ZebraPrinterFactory.CreateLinkOsPrinter(ZebraPrinterFactory.GetInstance(bluetoothLeConnection));
            handler.PrinterOnline(zebraPrinterLinkOs, fwVer);
        }
    }
}
