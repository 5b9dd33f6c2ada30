/*
 * Contract for the platform discoverer: it starts discovery, looks for one requested printer with
 * an optional time limit and USB check, and builds the non-network connections that
 * DiscoveryUtility asks for.
 */
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;

namespace Zebra.PrinterSetup.Services;

public interface IDeviceDiscoverer
{
    Task StartDiscoveringDevices();

    Task<DiscoveredPrinter> TryDiscoveringDevice(PrinterDiscoveryRequestPacket discoveryInfo,
        TimeSpan? timeout = null, bool waitForFinish = false, bool verifyUsb = false, bool isManualDiscovery = false);

    Task<Connection> BuildConnection(ConnectionType connectionType, string descriptionString);
}
