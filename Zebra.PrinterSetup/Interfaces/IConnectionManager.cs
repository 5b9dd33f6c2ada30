/*
 * Contract for platform code that builds Zebra SDK connections to printers, by MAC address for
 * Bluetooth and by symbolic name for USB, and finds printers either through a DiscoveryHandler
 * callback or as a returned list.
 */
using Android.Content;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;

namespace Zebra.PrinterSetup.Interfaces;

public interface IConnectionManager
{
    Task<string> BuildBluetoothConnectionChannelsString(string macAddress);
    void FindBluetoothPrinters(DiscoveryHandler discoveryHandler);
    Connection GetBluetoothConnection(string macAddress);
    /// <summary>
    /// Of the connection builders, only the Bluetooth LE one needs an Android Context.
    /// </summary>
    Connection GetBluetoothLEConnection(string macAddress, Context context);
    StatusConnection GetBluetoothStatusConnection(string macAddress);
    MultichannelConnection GetMultichannelBluetoothConnection(string macAddress);
    Task<Connection> GetUsbConnection(string symbolicName);
    void GetZebraUsbDirectPrinters(DiscoveryHandler discoveryHandler);
    List<DiscoveredPrinter> GetZebraUsbDriverPrinters();
}
