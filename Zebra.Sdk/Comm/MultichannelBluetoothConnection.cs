namespace Zebra.Sdk.Comm
{
	using System.Linq;

	/// <summary>
	/// The MultichannelBluetoothConnection class extends MultichannelConnection to provide communications with
	/// a printer via its Bluetooth port.  It maintains two underlying connections.  One connection is to the
	/// Printing Channel, the other connection is to the Status Channel.
	/// </summary>
	public class MultichannelBluetoothConnection : MultichannelConnection
	{
		/// <summary>
		/// Open always waits this long after the printing channel attempt, even when that attempt
		/// failed.
		/// </summary>
		private const int STATUS_CHANNEL_OPEN_DELAY = 2000;
		private string GetConnectionBuilderPrefix()
		{
			return "BT_MULTI";
		}
		/// <summary>
		/// Creates a MultichannelBluetoothConnection with the specified MAC address.
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		public MultichannelBluetoothConnection(string macAddress) : this(macAddress, ConnectionA.DEFAULT_MAX_TIMEOUT_FOR_READ, ConnectionA.DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA)
		{
			// empty
		}

		/// <summary>
		/// Creates a MultichannelBluetoothConnection with the specified MAC address.
		/// Initializes each channel of the connection with the same value
		/// for maxTimeoutForRead and timeToWaitForMoreData
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		/// <param name="maxTimeoutForRead">The amount of time to spend in attempts to read
		/// from the Printling Channel. Used ONLY to set the same value for printingChannelMaxTimeoutForRead
		/// and for statusChannelMaxTimeoutForRead parameters.</param>
		/// <param name="timeToWaitForMoreData">The amount of time to wait between reading
		/// chunks of Printing Channel data in attempts to find all the data.  Used ONLY to set the same value
		/// for printingChannelTimeToWaitForMoreData and for statusChannelTimeToWaitForMoreData parameters.</param>
		public MultichannelBluetoothConnection(string macAddress, int maxTimeoutForRead, int timeToWaitForMoreData) : this(macAddress, maxTimeoutForRead, timeToWaitForMoreData, maxTimeoutForRead, timeToWaitForMoreData)
		{
			// empty
		}

		/// <summary>
		/// Creates a MultichannelBluetoothConnection with the specified MAC address and initializes
		/// each of the sub-connections with unique values
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		/// <param name="printingChannelMaxTimeoutForRead">The maximum amount of time to spend in attempts to read
		/// from the Printing Channel.</param>
		/// <param name="printingChannelTimeToWaitForMoreData">The amount of time to wait between reading
		/// chunks of Printing Channel data in attempts to find all the data.</param>
		/// <param name="statusChannelMaxTimeoutForRead">The maximum amount of time to spend in attempts to read
		/// from the Status Channel.</param>
		/// <param name="statusChannelTimeToWaitForMoreData">The amount of time to wait between reading
		/// chunks of Status Channel data in attempts to find all the data.</param>
		public MultichannelBluetoothConnection(string macAddress, int printingChannelMaxTimeoutForRead, int printingChannelTimeToWaitForMoreData, int statusChannelMaxTimeoutForRead, int statusChannelTimeToWaitForMoreData)
		{
			// The shorter constructors pass DEFAULT_MAX_TIMEOUT_FOR_READ to both channels, so the
			// printing channel does not get BluetoothConnection's own 10000 default.
			Init(macAddress, printingChannelMaxTimeoutForRead, printingChannelTimeToWaitForMoreData, statusChannelMaxTimeoutForRead, statusChannelTimeToWaitForMoreData);
		}

		protected MultichannelBluetoothConnection(Internal.ConnectionInfo connectionInfo)
		{
			var myData = connectionInfo.GetMyData();
			// These are the same three forms as BluetoothConnection with the optional prefix
			// BT_MULTI:, e.g. BT_MULTI:AC:3F:A4:1B:2C:5D. Both channels then get the default
			// timeouts.
			string regex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2})\\s*$";
			var results = Util.RegexUtil.GetMatches(regex, myData);
			if (results.Count < 3)
			{
				var firstRegex = "(.*)mB=(.*?)&(.*)";
				results = Util.RegexUtil.GetMatches(firstRegex, myData);
				if (!results.Any())
				{
					var secondRegex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([^:]+)\\s*$";
					results = Util.RegexUtil.GetMatches(secondRegex, myData);
					if (!results.Any())
					{
						throw new NotMyConnectionDataException("BT Connection doesn't understand " + connectionInfo.GetMyData());
					}
				}
			}
			string ma = Internal.BluetoothHelper.FormatMacAddress(results[2]);
			Init(ma, ConnectionA.DEFAULT_MAX_TIMEOUT_FOR_READ, ConnectionA.DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA, ConnectionA.DEFAULT_MAX_TIMEOUT_FOR_READ, ConnectionA.DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA);
		}

		/// <summary>
		/// Opens the connection. Opens the Printing Channel first since that is required and
		/// and at a minimum some sub-Connection must be opened.  Then opens the Status Channel 
		/// and adds a slight delay.
		/// </summary>
		public override void Open()
		{
			// Open succeeds when either channel opens. The individual ConnectionExceptions are
			// discarded, and a new one is thrown only if both fail.
			bool printingChannelOpened = false;
			try
			{
				OpenPrintingChannel();
				printingChannelOpened = true;
			}
			catch (ConnectionException e) // Eat the error if the printing channel isn't open, but we will want to check this later
			{
			}

			// Wait a little bit after opening the Printing Channel before then opening the Status Channel.
			// This allows the Printing Channel to fully be opened first in its complete initial state, without 
			// (potentially) being interfered with by the opening operations for the Status Channel.  The Status
			// Channel is not allowed to send any data to the Printer before the Printing Channel is in its fully
			// open state. If the Status Channel isn't open and its initial Get Host Status commands never get a 
			// response, then the connection will fail.
			Util.Internal.Sleeper.Sleep(STATUS_CHANNEL_OPEN_DELAY);

			bool statusChannelOpened = false;
			try
			{
				OpenStatusChannel();
				statusChannelOpened = true;
			}
			catch (ConnectionException e) // Eat the error if the status channel isn't open, but we will want to check this later
			{
			}

			// Example: if printing fails and status opens, Open returns normally with only the
			// status channel usable.
			if (!(printingChannelOpened || statusChannelOpened))
			{
				throw new ConnectionException("Could not open connection");
			}
		}

		/// <summary>
		/// Closes the connection.
		/// </summary>
		public override void Close()
		{
			// Allow closure of the connection to make it all the way through
			//  BOTH sub-connections before propagating an error up via Exception.
			ConnectionException conExcep = null;

			// The status channel closes first, then the printing channel. Each close runs even if
			// the other throws; if both throw, the printing channel's exception is rethrown. Each
			// connected channel pauses 5000 before closing, so the two pauses add up to 10000.
			try
			{
				settings.Close();
			}
			catch (ConnectionException e)
			{
				conExcep = e;
			}

			try
			{
				raw.Close();
			}
			catch (ConnectionException e)
			{
				conExcep = e;
			}

			if (conExcep != null)
			{
				throw conExcep;
			}
		}

		public override string ToString()
		{
			// Name and address come from the printing channel only; the cast holds because Init
			// makes raw a BluetoothConnection.
			return "Bluetooth_MULTI:" + ((BluetoothConnection)raw).MACAddress + ":" + ((BluetoothConnection)raw).FriendlyName;
		}

		public override string SimpleConnectionName
		{
			get
			{
				return ((BluetoothConnection)raw).SimpleConnectionName;
			}
		}

		/// <summary>
		/// Initial the two underlying sub-connections of the Multichannel Connection
		/// with the same parameters
		/// </summary>
		/// <param name="macAddress">The MAC address.</param>
		/// <param name="printingChannelMaxTimeoutForRead">The maximum amount of time to spend in attempts to read
		/// from the Printing Channel.</param>
		/// <param name="printingChannelTimeToWaitForMoreData">The amount of time to wait between reading
		/// chunks of Printing Channel data in attempts to find all the data.</param>
		/// <param name="statusChannelMaxTimeoutForRead">The maximum amount of time to spend in attempts to read
		/// from the Status Channel.</param>
		/// <param name="statusChannelTimeToWaitForMoreData">The amount of time to wait between reading
		/// chunks of Status Channel data in attempts to find all the data.</param>
		private void Init(string macAddress, int printingChannelMaxTimeoutForRead, int printingChannelTimeToWaitForMoreData, int statusChannelMaxTimeoutForRead, int statusChannelTimeToWaitForMoreData)
		{
			// raw is the printing channel and settings the status channel. Both use the same MAC
			// address and the secure connector, each with its own timeouts.
			raw = new BluetoothConnection(macAddress, printingChannelMaxTimeoutForRead, printingChannelTimeToWaitForMoreData);
			settings = new BluetoothStatusConnection(macAddress, statusChannelMaxTimeoutForRead, statusChannelTimeToWaitForMoreData);
		}
	}
}
