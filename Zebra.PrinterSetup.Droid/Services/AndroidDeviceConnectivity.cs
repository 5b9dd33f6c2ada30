/*
 * Reports whether Bluetooth, USB and Wi-Fi are available by querying Android system services
 * through the application context.
 */
namespace Zebra.PrinterSetup.Droid.Services;

using Android.Bluetooth;
using Android.Hardware.Usb;
using Android.Net.Wifi;
using Zebra.PrinterSetup.Interfaces;

public class AndroidDeviceConnectivity : IDeviceConnectivity
{
    public bool IsConnectedToBluetooth()
    {
        var btManager =
            Android.App.Application.Context.GetSystemService("bluetooth") as BluetoothManager;
        var btAdapter = btManager?.Adapter;
        // False when the Bluetooth manager or adapter is missing, or when the adapter is off.
        return btAdapter?.IsEnabled ?? false;
    }

    public bool IsConnectedToUsb()
    {
        var usbManager =
            Android.App.Application.Context.GetSystemService("usb") as UsbManager;
        // True when at least one USB device is attached, whether or not that device is a printer.
        return usbManager.DeviceList.Count > 0;
    }

    public bool IsConnectedToWifi()
    {
        var wifiManager =
            Android.App.Application.Context.GetSystemService("wifi") as WifiManager;
        return wifiManager.IsWifiEnabled;
    }
}
