/*
 * Ways a printer is reached; DiscoveryUtility and Translations treat TCP, UDP and Network as one
 * group.
 */
namespace Zebra.PrinterSetup.Services;

public enum ConnectionType
{
    NotSet,
    Unknown,
    USB,
    Network,
    TCP,
    UDP,
    Bluetooth,
    BluetoothLE
}
