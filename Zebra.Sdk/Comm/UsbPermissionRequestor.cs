/*
 * Contract for asking permission to use a given Android USB device.
 */
using Android.Hardware.Usb;

namespace Zebra.Sdk.Comm
{
	public interface UsbPermissionRequestor
	{
		void RequestUsbPermission(UsbDevice usbDevice);
	}
}
