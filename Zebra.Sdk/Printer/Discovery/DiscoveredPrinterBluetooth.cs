/*
 * Describes a Bluetooth printer found by discovery, recording its MAC address and friendly name in
 * discoSettings and opening a BluetoothConnection to Address on request.
 */
namespace Zebra.Sdk.Printer.Discovery
{
	using Zebra.Sdk.Comm;
	public class DiscoveredPrinterBluetooth : DiscoveredPrinter
	{
		public DiscoveredPrinterBluetooth(string macAddress, string friendlyName) : base(macAddress)		
		{
			FriendlyName = friendlyName;
			discoSettings.Add("MAC_ADDRESS", Address);
			discoSettings.Add("FRIENDLY_NAME", friendlyName);
		}
		public string FriendlyName { get; set; }

		public override Connection GetConnection() 
		{
			return new BluetoothConnection(Address);
		}
	}
}
