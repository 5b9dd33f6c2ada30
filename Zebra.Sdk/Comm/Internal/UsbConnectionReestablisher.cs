/*
 * Reconnects to a USB printer by running USB discovery in rounds until a printer appears, asking
 * for USB permission when the manager lacks it. It then lets the base class wait for the printer
 * to answer before handing a Link-OS printer and its firmware version to the handler. A nested
 * handler collects each round's result.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using System;
    using Android.Hardware.Usb;
    using Zebra.Sdk.Printer;
    using Zebra.Sdk.Printer.Discovery;
    using Zebra.Sdk.Util.Internal;

    /// <summary>
    /// Reconnects to a USB printer.
    /// </summary>
    internal class UsbConnectionReestablisher: ConnectionReestablisherBase, ConnectionReestablisher
    {
        public UsbConnectionReestablisher(Connection c, long thresholdTime): base(c, thresholdTime)
        {
        }
        public override void ReestablishConnection(PrinterReconnectionHandler handler)
        {
            // Resets the base class start time to now. Abs keeps the value non-negative after
            // TickCount wraps to a negative number.
            startTime = System.Math.Abs(System.Environment.TickCount);
            
            UsbConnection oldConnection = (UsbConnection)zebraPrinterConnection;

            var permissionRequestor = oldConnection.PermissionRequestor;
            while (true)
            {
                UsbDiscoveryHandler handle = new UsbDiscoveryHandler();

                UsbDiscoverer.FindPrinters(oldConnection.Manager, handle);
                // Discovery reports through the handler; this loop polls every 10 ms until the
                // handler sees either a finish or an error.
                while (!handle.DiscoveryComplete)
                {
                    Sleeper.Sleep(10);
                }

                var device = handle.Device;
                if (device != null)
                {
                    // When permission is missing and no requestor is set, the connection below is
                    // still created.
                    if (!oldConnection.Manager.HasPermission(device))
                    {
                        if (permissionRequestor != null)
                        {
                            permissionRequestor.RequestUsbPermission(device);
                        }
                    }

                    Connection newConnection = new UsbConnection(oldConnection.Manager, device);
                    String fwVer = WaitForPrinterToComeOnlineViaSgdAndGetFwVer(newConnection);

                    ZebraPrinterLinkOs printer = ZebraPrinterFactory.GetLinkOsPrinter(newConnection);

                    handler.PrinterOnline(printer, fwVer);

                    return;
                }
                else
                {
                    // No USB printer was found this round: wait ten seconds, let the base class
                    // check the threshold, and search again.
                    Sleeper.Sleep(10000);
                    TimeoutCheck();
                }
            }
        }

        private class UsbDiscoveryHandler : DiscoveryHandler
        {
            public bool DiscoveryComplete { get; private set; } = false;
                public UsbDevice Device { get; private set; } = null;

            public void DiscoveryError(string message)
            {
                DiscoveryComplete = true;
            }

            public void DiscoveryFinished()
            {
                DiscoveryComplete = true;
            }

            public void FoundPrinter(DiscoveredPrinter printer)
            {
                // Only USB printers count; if several are found, the last one reported is kept.
                if (printer is DiscoveredPrinterUsb)
                {
                    Device = ((DiscoveredPrinterUsb)printer).Device;
                }
            }
        }
    }
}
