/*
 * Contract that reports whether the device has Bluetooth, USB or Wi-Fi connectivity.
 */
namespace Zebra.PrinterSetup.Interfaces;

public interface IDeviceConnectivity
{
    bool IsConnectedToBluetooth();
    bool IsConnectedToUsb();
    bool IsConnectedToWifi();
}
