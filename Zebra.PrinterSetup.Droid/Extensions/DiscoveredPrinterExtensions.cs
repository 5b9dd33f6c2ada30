/*
 * Maps a discovered Zebra SDK printer to the app's ConnectionType by testing its runtime subclass,
 * returning Unknown when none of the four tested kinds match.
 */
using Zebra.PrinterSetup.Services;
using Zebra.Sdk.Printer.Discovery;

namespace Zebra.PrinterSetup.Droid.Extensions
{
    public static class DiscoveredPrinterExtensions
    {
        public static ConnectionType GetConnectionType(this DiscoveredPrinter discoveredPrinter)
        {
            if (discoveredPrinter is DiscoveredPrinterBluetooth)
                return ConnectionType.Bluetooth;
            if (discoveredPrinter is DiscoveredPrinterUsb)
                return ConnectionType.USB;
            if (discoveredPrinter is DiscoveredPrinterNetwork)
                return ConnectionType.TCP;
            if (discoveredPrinter is DiscoveredPrinterBluetoothLe)
                return ConnectionType.BluetoothLE;

            // A null printer also ends here, since an is-test on null is false.
            return ConnectionType.Unknown;
        }
    }
}
