namespace Zebra.PrinterSetup.Services;

/// <summary>
/// What to look for: an address of a given connection type; network requests may also carry a host name or
/// serial number to match on.
/// </summary>
public class PrinterDiscoveryRequestPacket
{
    public PrinterDiscoveryRequestPacket(string address, ConnectionType connectionType)
    {
        Address = address;
        ConnectionType = connectionType;
    }

    public string Address { get; set; }
    public ConnectionType ConnectionType { get; }
    public string DnsName { get; init; }
    public string SerialNumber { get; init; }
}
