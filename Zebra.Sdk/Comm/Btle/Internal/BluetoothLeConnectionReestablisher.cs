/*
 * Rebuilds a Bluetooth LE printer connection after the link is lost. It makes a fresh
 * BluetoothLeConnection from the old one's settings, lets the base class wait until the printer
 * answers with its firmware version, and hands a Link-OS printer and that version to the handler.
 */
namespace Zebra.Sdk.Comm.Btle.Internal
{
    using System;
    using Zebra.Sdk.Printer;

    /// <summary>
    /// Reconnects to a connected Bluetooth LE printer.
    /// </summary>
    internal class BluetoothLeConnectionReestablisher: ConnectionReestablisherBase, ConnectionReestablisher
    {
        public BluetoothLeConnectionReestablisher(BluetoothLeConnection connection, long thresholdTime): base(connection, thresholdTime)
        {
        }

        public override void ReestablishConnection(PrinterReconnectionHandler handler)
        {
            BluetoothLeConnection oldConnection = (BluetoothLeConnection)zebraPrinterConnection;
            String macAddress = oldConnection.MACAddress;
            int maxTimeoutForRead = oldConnection.MaxTimeoutForRead;
            int timeToWaitForMoreData = oldConnection.TimeToWaitForMoreData;
            // The Android context is carried over so the new connection connects with the same
            // context the old one was given.
            Android.Content.Context androidContext = oldConnection.Context;
            
            BluetoothLeConnection newConnection = new BluetoothLeConnection(macAddress, maxTimeoutForRead, timeToWaitForMoreData, androidContext);

            String fwVer = WaitForPrinterToComeOnlineViaSgdAndGetFwVer(newConnection);
            ZebraPrinterLinkOs printer = ZebraPrinterFactory.CreateLinkOsPrinter(ZebraPrinterFactory.GetInstance(newConnection));

            handler.PrinterOnline(printer, fwVer);
        }
    }
}
