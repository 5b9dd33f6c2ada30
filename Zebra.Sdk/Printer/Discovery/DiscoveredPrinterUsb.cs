/*
 * Describes a USB printer found by discovery, keeping its manager and device so that GetConnection
 * builds a UsbConnection from whatever those properties currently hold.
 */
namespace Zebra.Sdk.Printer.Discovery
{
	using Android.Hardware.Usb;
	using Zebra.Sdk.Comm;

	public class DiscoveredPrinterUsb : DiscoveredPrinter 
	{
		public DiscoveredPrinterUsb(string address, UsbManager manager, UsbDevice device) : base(address)
		{
			Device = device;
			Manager = manager;
			discoSettings.Add("ADDRESS", address);
		}
		public UsbDevice Device { get; set; }
		public UsbManager Manager { get; set; }

		public override Connection GetConnection() 
		{
			return new UsbConnection(Manager, Device);
		}
	}
}
