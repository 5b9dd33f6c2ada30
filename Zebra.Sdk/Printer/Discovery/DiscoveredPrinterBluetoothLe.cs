/*
 * Describes a printer found by BLE scanning and builds a BluetoothLeConnection for it. The MAC is
 * stored under both the MAC_ADDRESS and ADDRESS keys, and the name under FRIENDLY_NAME. The
 * context is kept so the connection can be created later.
 */
using System;

namespace Zebra.Sdk.Printer.Discovery
{
	/// <summary>
	/// This class holds state about a printer that has been discovered via Bluetooth LE.
	/// </summary>
	public class DiscoveredPrinterBluetoothLe : DiscoveredPrinter
	{
        private const long serialVersionUID = 5508338175147482836L;

		public readonly Android.Content.Context Context;

		public DiscoveredPrinterBluetoothLe(String macAddress, String friendlyName, Android.Content.Context context)
            : base(macAddress)
		{
		    FriendlyName = friendlyName;
			Context = context;
			discoSettings.Add("MAC_ADDRESS", macAddress);
			discoSettings.Add("ADDRESS", macAddress);
			discoSettings.Add("FRIENDLY_NAME", friendlyName);
		}

        /// <summary>
        /// Changing this later does not update the FRIENDLY_NAME entry added in the constructor.
        /// </summary>
        public String FriendlyName { get; set; }

        public override Comm.Connection GetConnection()
		{
			// Always returns the data-channel connection, never the status variant.
			return new Comm.BluetoothLeConnection(address, Context);
		}
	}
}
