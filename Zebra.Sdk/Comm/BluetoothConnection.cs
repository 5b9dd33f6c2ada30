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
	public class BluetoothConnection : ConnectionA 
	{
		/// <summary>
		/// This is the read timeout default for this class only; the insecure, status and
		/// multichannel constructors default to DEFAULT_MAX_TIMEOUT_FOR_READ instead.
		/// </summary>
		private const int MAX_TIMEOUT_FOR_READ = 10000;
		protected string macAddress;
		private static string GetConnectionBuilderPrefix()
		{
			return "BT";
		}
		protected string friendlyName = "";
		private int timeToWaitBeforeClose = 5000;
		protected BluetoothConnection()
		{
		}

		protected BluetoothConnection(ConnectionInfo connectionInfo)
		{
			var myData = connectionInfo.GetMyData();
			// Forms are tried in order. First, an optional BT: prefix with a colon-separated MAC,
			// e.g. BT:AC:3F:A4:1B:2C:5D. Second, an mB= value ended by &, e.g.
			// ...mB=AC3FA41B2C5D&.... Third, an optional BT: prefix with colon-free text. Group 2
			// holds the address each time.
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
			// Description-built connections use the secure connector on the printing channel; the
			// insecure subclass replaces it with its own.
			this.zebraConnector = new BluetoothZebraConnectorImpl(ma, ConnectionChannel.MULTI_CHANNEL_PRINTER);

			this.macAddress = ma;
			this.maxTimeoutForRead = MAX_TIMEOUT_FOR_READ;
			this.timeToWaitForMoreData = DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA;
		}

		/// <summary>
		/// Creates a BluetoothConnection with the specified MAC address.
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		public BluetoothConnection(string macAddress)
			: this(macAddress, MAX_TIMEOUT_FOR_READ, DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA)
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
		public BluetoothConnection(string macAddress, int maxTimeoutForRead, int timeToWaitForMoreData)
			: this(new BluetoothZebraConnectorImpl(BluetoothHelper.FormatMacAddress(macAddress), ConnectionChannel.MULTI_CHANNEL_PRINTER), BluetoothHelper.FormatMacAddress(macAddress), maxTimeoutForRead, timeToWaitForMoreData)
		{
		}

		protected BluetoothConnection(ZebraConnector zebraConnector, string macAddress, int maxTimeoutForRead, int timeToWaitForMoreData)
		{
			this.zebraConnector = zebraConnector;
			this.macAddress = macAddress;
			this.maxTimeoutForRead = maxTimeoutForRead;
			this.timeToWaitForMoreData = timeToWaitForMoreData;
		}

		public override void Open()
		{
			// Discovery is cancelled before opening. The friendly name is read only after
			// base.Open returns, so a failed open leaves it empty.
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
			// A connected close blocks the calling thread for timeToWaitBeforeClose, 5000 by
			// default, before closing.
			if (Connected)
			{
				Sleeper.Sleep(timeToWaitBeforeClose);
			}
			// Cleared so FriendlyName reads empty until the next Open.
			friendlyName = "";
			base.Close();
		}

		public override string ToString()
		{
			return "Bluetooth:" + MACAddress + ":" + FriendlyName;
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
				// Only IllegalArgumentException, which GetRemoteDevice raises for a malformed
				// address, is turned into a ConnectionException.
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
			// Available() is the Java stream's count of bytes readable without blocking; this
			// relies on the stream being an InputStreamInvoker.
			var invoker = inputStream.BaseStream as Android.Runtime.InputStreamInvoker;
			return invoker.BaseInputStream.Available();
		}

		public int TimeToWaitBeforeClose
		{
			get
			{
				return timeToWaitBeforeClose;
			}
			set
			{
				timeToWaitBeforeClose = value;
			}
		}
	}
}
