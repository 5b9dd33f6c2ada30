/*
 * Reports each attached USB device whose vendor ID equals ZEBRA_USB_VID as a DiscoveredPrinterUsb,
 * taking the device list from the context's USB system service.
 */
namespace Zebra.Sdk.Printer.Discovery
{
	using Android.Content;
	using Android.Hardware.Usb;
	using Android.OS;
	using System.Collections.Generic;

	public class UsbDiscoverer
	{
		private static readonly int ZEBRA_USB_VID = 0x0A5F;
		public static void FindPrinters(Context context, DiscoveryHandler discoveryHandler)
		{
			FindPrinters((UsbManager)context.GetSystemService(Context.UsbService), discoveryHandler);
		}

		public static void FindPrinters(UsbManager usbService, DiscoveryHandler discoveryHandler)
		{
			// With no USB manager, or on an Android version below HoneycombMr1, nothing is
			// reported. DiscoveryFinished is still called after this block, so the handler always
			// hears an end.
			if (usbService != null && Build.VERSION.SdkInt >= BuildVersionCodes.HoneycombMr1)
			{
				IDictionary<string, UsbDevice> devices = usbService.DeviceList;
				foreach (UsbDevice device in devices.Values)
				{
					if (IsZebraUsbDevice(device))
					{
						discoveryHandler.FoundPrinter(new DiscoveredPrinterUsb(device.DeviceName, usbService, device));
					}
				}
			}

			discoveryHandler.DiscoveryFinished();
		}

		public static bool IsZebraUsbDevice(UsbDevice device)
		{
			return device != null && device.VendorId == ZEBRA_USB_VID;
		}
	}
}
