/*
 * Contract deciding whether a found Bluetooth device should be added as a printer.
 */
using Android.Bluetooth;

namespace Zebra.Sdk.Printer.Discovery
{
    public interface DeviceFilter
    {
        bool ShouldAddPrinter(BluetoothDevice device);
    }
}
