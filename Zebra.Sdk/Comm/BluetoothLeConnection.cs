/*
 * Wraps a Bluetooth LE link to a printer as a ConnectionA, with a BluetoothLeZebraConnectorImpl
 * built for the formatted MAC address opening the real socket. Constructors either take the
 * address directly or parse it from connection-builder text. Both paths store the address, the
 * read timeouts and the Android context. Open cancels any running discovery, opens the base
 * connection, then reads the device name that ToString and SimpleConnectionName append. Setting
 * Context also pushes the value into the connector, so the next Open builds its socket with it.
 */
using System;
using System.Collections.Generic;
using Android.Bluetooth;
using Android.Content;
using Zebra.Sdk.Util;
using Zebra.Sdk.Util.Internal;
using Zebra.Sdk.Comm.Internal;

namespace Zebra.Sdk.Comm
{
	public class BluetoothLeConnection : ConnectionA
	{
		/// <summary>
		/// Milliseconds: a 10 s overall read timeout and a 1 s wait for more data, used by every
		/// constructor not given explicit values.
		/// </summary>
		private const int BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ = 10000;
		private const int BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA = 1000;

		private Context context;
		public String FriendlyName { get; private set; } = "";

		private static String GetConnectionBuilderPrefix() {
			return "BTLE";
		}

		public BluetoothLeConnection(String macAddress, Android.Content.Context context) : this(macAddress, BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ, BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA, context)
		{
		}

        public BluetoothLeConnection(String macAddress)
        : this(macAddress, BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ, BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA, null)
        {
        }

        /// <summary>
        /// The address is formatted twice, once for the connector and once for MACAddress, so both
        /// hold the same normalized string.
        /// </summary>
        public BluetoothLeConnection(String macAddress, int maxTimeoutForRead, int timeToWaitForMoreData, global::Android.Content.Context context) : this(new BluetoothLeZebraConnectorImpl(BluetoothHelper.FormatMacAddress(macAddress), context), BluetoothHelper.FormatMacAddress(macAddress), maxTimeoutForRead, timeToWaitForMoreData, context)
        {
        }

        internal BluetoothLeConnection(ZebraConnector zebraConnector, String macAddress, int maxTimeoutForRead, int timeToWaitForMoreData, global::Android.Content.Context context)
        {
            this.zebraConnector = zebraConnector;
            MACAddress = macAddress;
            this.maxTimeoutForRead = maxTimeoutForRead;
            this.timeToWaitForMoreData = timeToWaitForMoreData;
            this.context = context;
        }

		internal BluetoothLeConnection (ConnectionInfo connectionInfo, Android.Content.Context context)
		{
			String connectionData = connectionInfo.GetMyData();

			// Patterns are tried in order. First is a bare or BTLE:-prefixed six-pair hex MAC with
			// surrounding spaces allowed. Second is text holding mBL=, where the lazy group stops
			// at the first & after it. Third is any colon-free label with an optional BTLE:
			// prefix. For example "BTLE:AC3FA4123456" fails the first pattern, has no mBL=, and is
			// taken by the label pattern.
			String macRegex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2})\\s*$";
			List<String> matchesMac = RegexUtil.GetMatches(macRegex, connectionData);
			if (matchesMac.Count != 3)
			{
				// Extended parsing
				String attachedRegex = "(.*)mBL=(.*?)&(.*)";

				matchesMac = RegexUtil.GetMatches(attachedRegex, connectionData);
				if (matchesMac.Count == 0)
				{
					String labelRegex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([^:]+)\\s*$";

					matchesMac = RegexUtil.GetMatches(labelRegex, connectionData);
					if (matchesMac.Count == 0)
					{
						// No match... this must not be my connection data
						throw new NotMyConnectionDataException("BTLE Connection doesn't understand " + connectionData);
					}
				}
			}

			// In each pattern the second capture group carries the address, and it is read from
			// index 2 of whichever match list succeeded.
			String macAddress = BluetoothHelper.FormatMacAddress(matchesMac[2]);
			this.context = context;
			zebraConnector = new BluetoothLeZebraConnectorImpl(macAddress, context);
			MACAddress = macAddress;
			maxTimeoutForRead = BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ;
			timeToWaitForMoreData = BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA;
		}

		protected BluetoothLeConnection (ConnectionInfo connectionInfo) : this (connectionInfo, null)
		{
		}

		public override void Open()
		{
			// Discovery is cancelled before the link opens. FriendlyName is set only if base.Open
			// returns without throwing.
			CancelBluetoothDiscovery();

			base.Open();
			FriendlyName = GetFriendlyNameFromDevice();
		}

		private void CancelBluetoothDiscovery()
		{
			BluetoothAdapter? mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
			if (mBluetoothAdapter != null)
			{
				mBluetoothAdapter.CancelDiscovery();
			}
		}

        public override void Close()
		{
			if (Connected)
			{
				// The 5 s wait runs only while still connected. A closed connection goes straight
				// to clearing the name and closing the base.
				Sleeper.Sleep(5000);
			}
			FriendlyName = "";
			base.Close();
		}

		public override String ToString()
		{
			return "BluetoothLe:" + MACAddress + ":" + FriendlyName;
		}

		public override String? SimpleConnectionName
		{
			get {
				return MACAddress + ":" + FriendlyName;
			}
		}

		public String MACAddress { get; }

		private String GetFriendlyNameFromDevice() {
			try 
			{
				// GetRemoteDevice throws IllegalArgumentException for an address Android rejects;
				// it is rethrown as ConnectionException with just its message.
				return BluetoothAdapter.DefaultAdapter.GetRemoteDevice(MACAddress).Name;
			}
			catch (Java.Lang.IllegalArgumentException e) {

				throw new ConnectionException("Error reading from connection: " + e.Message);
			}
		}

		public override ConnectionReestablisher GetConnectionReestablisher(long thresholdTime)
		{
			return new BluetoothLeConnectionReestablisher(this, thresholdTime);
		}

		public override int ReadChar() {
			try {
				// Returns a byte as 0–255, or -1 at end of stream. Any failure becomes a
				// ConnectionException with the original as inner exception.
				return inputStream.BaseStream.ReadByte();
			}
			catch (System.Exception e) {
				throw new ConnectionException(e.Message, e);
			}
		}

		public Context Context {
			get {
				return context;
			}
			// The connector holds its own copy of the context, so it is updated here too, or a
			// reopened socket would use the old one.
			set {
				context = value;
				if (zebraConnector != null)
				{
					((BluetoothLeZebraConnectorImpl)zebraConnector).Context = value;
				}
			}
		}
	}
}
