/*
 * Contract names for USB printer messages on the MessageBus; nameof makes each value its own name.
 */
namespace Zebra.PrinterSetup.Values;

/// <summary>
/// MessageBus contracts.
/// </summary>
public static class MessageBusKeys
{
    public const string UsbPrinterConnected = nameof(UsbPrinterConnected);
    /// <summary>
    /// PrinterManagementViewModel clears the current printer when the device name matches its
    /// address.
    /// </summary>
    public const string UsbPrinterDisconnected = nameof(UsbPrinterDisconnected);
    public const string MultipleUsbDevicesConnected = nameof(MultipleUsbDevicesConnected);
}
