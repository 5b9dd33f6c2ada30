namespace Zebra.Sdk.Comm
{
	using Android.Bluetooth;
	using Java.Lang;
	using Zebra.Sdk.Comm.Internal;
	using Zebra.Sdk.Util;
	using Zebra.Sdk.Util.Internal;
	using System.Linq;

	/// <summary>
	/// The BluetoothConnection class extends Connection to provide communications with
	/// a printer via its Bluetooth port.
	/// </summary>
	public class BluetoothStatusConnection : ConnectionStatusA
	{
		protected string macAddress;
		private static string GetConnectionBuilderPrefix()
		{
			return "BT_STATUS";
		}
		protected static string CONNECTION_STRING_ID = GetConnectionBuilderPrefix() + ":";
		protected string friendlyName = "";
		protected BluetoothStatusConnection(ConnectionInfo connectionInfo)
		{
			var myData = connectionInfo.GetMyData();
			// These are the same three forms as BluetoothConnection, but with the optional prefix
			// BT_STATUS: instead, e.g. BT_STATUS:AC:3F:A4:1B:2C:5D. A BT: prefix matches none of
			// them.
			string regex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2})\\s*$";
			var results = RegexUtil.GetMatches(regex, myData);
			if (results.Count < 3)
			{
				var firstRegex = "(.*)mB=(.*?)&(.*)";
				results = RegexUtil.GetMatches(firstRegex, myData);
				if (!results.Any())
				{
					var secondRegex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([^:]+)\\s*$";
					results = RegexUtil.GetMatches(secondRegex, myData);
					if (!results.Any())
					{
						throw new NotMyConnectionDataException("BT Connection doesn't understand " + connectionInfo.GetMyData());
					}
				}
			}
			string ma = BluetoothHelper.FormatMacAddress(results[2]);
			// This is the secure connector on the status channel (the insecure subclass replaces
			// it), with DEFAULT_MAX_TIMEOUT_FOR_READ rather than BluetoothConnection's 10000.
			this.zebraConnector = new BluetoothZebraConnectorImpl(ma, ConnectionChannel.SINGLE_CHANNEL_STATUS);

			this.macAddress = ma;
			this.maxTimeoutForRead = DEFAULT_MAX_TIMEOUT_FOR_READ;
			this.timeToWaitForMoreData = DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA;
		}

		/// <summary>
		/// Creates a BluetoothConnection with the specified MAC address.
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		public BluetoothStatusConnection(string macAddress)
			: this(macAddress, DEFAULT_MAX_TIMEOUT_FOR_READ, DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA)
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
		public BluetoothStatusConnection(string macAddress, int maxTimeoutForRead, int timeToWaitForMoreData) : this(new BluetoothZebraConnectorImpl(BluetoothHelper.FormatMacAddress(macAddress), ConnectionChannel.SINGLE_CHANNEL_STATUS), BluetoothHelper.FormatMacAddress(macAddress), maxTimeoutForRead, timeToWaitForMoreData)
		{
		}

		protected BluetoothStatusConnection(ZebraConnector zebraConnector, string macAddress, int maxTimeoutForRead, int timeToWaitForMoreData)
		{
			this.zebraConnector = zebraConnector;
			this.macAddress = macAddress;
			this.maxTimeoutForRead = maxTimeoutForRead;
			this.timeToWaitForMoreData = timeToWaitForMoreData;
		}

		public override void Open()
		{
			// Same order as BluetoothConnection.Open: discovery is cancelled first, and the
			// friendly name is read only after the channel opens.
			CancelBluetoothDiscovery();
			base.Open();
			friendlyName = GetFriendlyNameFromDevice();
		}

		private void CancelBluetoothDiscovery()

		{
			BluetoothAdapter ba = BluetoothAdapter.DefaultAdapter;
			if (ba != null)
			{
				ba.CancelDiscovery();
			}
		}

		public override void Close()
		{
			if (Connected)
			{
				// A fixed 5000 pause applies when connected; unlike BluetoothConnection there is
				// no property to change it.
				Sleeper.Sleep(5000);
			}
			// Cleared so FriendlyName reads empty until the next Open.
			friendlyName = "";
			base.Close();
		}

		public override string ToString()
		{
			// The Bluetooth_STATUS prefix tells it apart from a BluetoothConnection string;
			// FriendlyName is empty while closed.
			return "Bluetooth_STATUS:" + MACAddress + ":" + FriendlyName;
		}

		public override string SimpleConnectionName
		{
			get
			{
				return MACAddress + ":" + FriendlyName;
			}
		}

		/// <summary>
		/// Gets the MAC address.
		/// </summary>
		/// <returns>The MAC address.</returns>
		public string MACAddress
		{
			get
			{
				return macAddress;
			}
		}

		/// <summary>
		/// Gets the friendly name.
		/// </summary>
		/// <returns>The name.</returns>
		public string FriendlyName
		{
			get
			{
				return friendlyName;
			}
		}

		/// <summary>
		/// Retrieves the friendly name for the Bluetooth device this object is
		/// connected to, else it throws an exception.
		/// </summary>
		/// <exception cref="ConnectionException">
		/// If friendly name retrieval fails
		/// </exception>
		/// <returns>The friendly name of this Bluetooth device.</returns>
		private string GetFriendlyNameFromDevice()
		{
			try
			{
				// Only IllegalArgumentException, raised by GetRemoteDevice for a malformed
				// address, becomes a ConnectionException.
				return BluetoothAdapter.DefaultAdapter.GetRemoteDevice(macAddress).Name;
			}
			catch (IllegalArgumentException e)
			{
				throw new ConnectionException("Error reading from connection: " + e.Message);
			}
		}

		public override ConnectionReestablisher GetConnectionReestablisher(long thresholdTime)
		{
			return new BluetoothConnectionReestablisher(this, thresholdTime);
		}

		public override int BytesAvailable()
		{
			var invoker = inputStream.BaseStream as Android.Runtime.InputStreamInvoker;
			// Relies on the input stream being an InputStreamInvoker; returns the Java stream's
			// count of bytes readable without blocking.
			return invoker.BaseInputStream.Available();
		}
	}
}
