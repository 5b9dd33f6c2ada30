namespace Zebra.Sdk.Comm
{
	using Zebra.Sdk.Comm.Internal;

	/// <summary>
	/// The BluetoothConnection class extends Connection to provide communications with
	/// a printer via its Bluetooth port.
	/// </summary>
	public class BluetoothStatusConnectionInsecure : BluetoothStatusConnection
	{

		/// <summary>
		/// Built from a description, this runs the base parsing with the BT_STATUS prefix, and
		/// then puts the insecure connector on the status channel in place of the secure one the
		/// base created.
		/// </summary>
		protected BluetoothStatusConnectionInsecure(ConnectionInfo connectionInfo) : base(connectionInfo)
		{
			this.zebraConnector = new BluetoothInsecureZebraConnectorImpl(macAddress, ConnectionChannel.SINGLE_CHANNEL_STATUS);
		}

		/// <summary>
		/// Creates a BluetoothConnection with the specified MAC address.
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		public BluetoothStatusConnectionInsecure(string macAddress) : this(macAddress, DEFAULT_MAX_TIMEOUT_FOR_READ, DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA)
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
		public BluetoothStatusConnectionInsecure(string macAddress, int maxTimeoutForRead, int timeToWaitForMoreData) : base(new BluetoothInsecureZebraConnectorImpl(BluetoothHelper.FormatMacAddress(macAddress), ConnectionChannel.SINGLE_CHANNEL_STATUS), BluetoothHelper.FormatMacAddress(macAddress), maxTimeoutForRead, timeToWaitForMoreData)
		{
		}
	}
}
