namespace Zebra.Sdk.Comm
{
	using Zebra.Sdk.Comm.Internal;

	/// <summary>
	/// The BluetoothConnection class extends Connection to provide communications with
	/// a printer via its Bluetooth port.
	/// </summary>
	public class BluetoothConnectionInsecure : BluetoothConnection
	{
		/// <summary>
		/// Built from a description, this runs the base parsing, which uses the BT prefix, and
		/// then puts the insecure connector in place of the secure one the base created. The
		/// MAC-address constructors default to DEFAULT_MAX_TIMEOUT_FOR_READ rather than 10000.
		/// </summary>
		protected BluetoothConnectionInsecure(ConnectionInfo connectionInfo) : base(connectionInfo)
		{
			this.zebraConnector = new BluetoothInsecureZebraConnectorImpl(macAddress, ConnectionChannel.MULTI_CHANNEL_PRINTER);
		}

		/// <summary>
		/// Creates a BluetoothConnection with the specified MAC address.
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		public BluetoothConnectionInsecure(string macAddress) : this(macAddress, DEFAULT_MAX_TIMEOUT_FOR_READ, DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA)
		{
			// empty
		}

		/// <summary>
		/// Creates a BluetoothConnection with the specified MAC address.
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		/// <param name="maxTimeoutForRead">The amount of time to spend in attempts to read
		/// from the connection. Useful to make this bigger for Bluetooth connections.</param>
		/// <param name="timeToWaitForMoreData">The amount of time to wait between reading
		/// chunks of data in attempts to find all the data.</param>
		public BluetoothConnectionInsecure(string macAddress, int maxTimeoutForRead, int timeToWaitForMoreData) : base(new BluetoothInsecureZebraConnectorImpl(BluetoothHelper.FormatMacAddress(macAddress), ConnectionChannel.MULTI_CHANNEL_PRINTER), BluetoothHelper.FormatMacAddress(macAddress), maxTimeoutForRead, timeToWaitForMoreData)
		{
		}
	}
}
