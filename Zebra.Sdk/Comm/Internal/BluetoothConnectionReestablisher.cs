/*
 * Rebuilds a classic Bluetooth printer connection from the MAC address and read timeouts of the
 * old one. The base class waits until the printer answers with its firmware version, and then the
 * handler gets a Link-OS printer and that version.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using System;
    using Zebra.Sdk.Printer;

    /// <summary>
    /// Reconnects to a Bluetooth printer.
    /// </summary>
    internal class BluetoothConnectionReestablisher: ConnectionReestablisherBase, ConnectionReestablisher
    {
        public BluetoothConnectionReestablisher(Connection c, long thresholdTime): base(c, thresholdTime)
        {
        }

        public override void ReestablishConnection(PrinterReconnectionHandler handler)
        {
            // The constructor accepts any Connection, but this cast throws InvalidCastException
            // unless the stored connection is a BluetoothConnection.
            BluetoothConnection oldConnection = (BluetoothConnection) zebraPrinterConnection;
            String macAddress = oldConnection.MACAddress;
            int maxTimeoutForRead = oldConnection.MaxTimeoutForRead;
            int timeToWaitForMoreData = oldConnection.TimeToWaitForMoreData;

            Connection newConnection = new BluetoothConnection(macAddress, maxTimeoutForRead, timeToWaitForMoreData);
   
            String fwVer = WaitForPrinterToComeOnlineViaSgdAndGetFwVer(newConnection);
            ZebraPrinterLinkOs printer = ZebraPrinterFactory.CreateLinkOsPrinter(ZebraPrinterFactory.GetInstance(newConnection));

            handler.PrinterOnline(printer, fwVer);
        }
    }
}
