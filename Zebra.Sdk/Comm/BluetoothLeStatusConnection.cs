/*
 * Same shape as the data connection, but for the printer's status channel: the connector it builds
 * is BluetoothLeStatusZebraConnectorImpl, and the builder prefix is BTLE_STATUS. The address comes
 * either from the constructor argument or from parsed connection text, and is formatted before
 * being stored. Open cancels discovery, opens the base and then reads the remote device name.
 * Close optionally waits, then clears the name. Reestablishing creates a fresh status connection
 * from this one's address, timeouts and context.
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
	public class BluetoothLeStatusConnection : ConnectionStatusA
	{
		/// <summary>
		/// Milliseconds: a 10 s overall read timeout and a 1 s wait for more data, used whenever
		/// the caller gives no values.
		/// </summary>
		private const int BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ = 10000;
		private const int BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA = 1000;

		private Context context;
		public String FriendlyName { get; private set; } = "";

		private static String GetConnectionBuilderPrefix() {
			return "BTLE_STATUS";
		}

		public BluetoothLeStatusConnection(String macAddress, Android.Content.Context context) : this(macAddress, BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ, BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA, context)
		{
        }

        public BluetoothLeStatusConnection(String macAddress)
        : this(macAddress, BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ, BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA, null)
        {
        }

        /// <summary>
        /// Creating the status connector here is what routes this connection to the status
        /// characteristics rather than the data ones.
        /// </summary>
        public BluetoothLeStatusConnection(String macAddress, int maxTimeoutForRead, int timeToWaitForMoreData, global::Android.Content.Context context) : this(new BluetoothLeStatusZebraConnectorImpl(BluetoothHelper.FormatMacAddress(macAddress), context), BluetoothHelper.FormatMacAddress(macAddress), maxTimeoutForRead, timeToWaitForMoreData, context)
        {
        }

        internal BluetoothLeStatusConnection(ZebraConnector zebraConnector, String macAddress, int maxTimeoutForRead, int timeToWaitForMoreData, global::Android.Content.Context context)
		{
            this.zebraConnector = zebraConnector;
            MACAddress = macAddress;
            this.maxTimeoutForRead = maxTimeoutForRead;
            this.timeToWaitForMoreData = timeToWaitForMoreData;
            this.context = context;
		}

		internal BluetoothLeStatusConnection (ConnectionInfo connectionInfo, Android.Content.Context context)
		{
			String connectionData = connectionInfo.GetMyData();

			// The same three patterns as the data connection, but with the BTLE_STATUS: prefix. A
			// plain "BTLE:" prefix fails the first and third patterns here. So "BTLE:AC3FA4123456"
			// is rejected unless it contains mBL=...&.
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

			// Index 2 is the second capture group in every pattern: the hex MAC, the text after
			// mBL=, or the label.
			String macAddress = BluetoothHelper.FormatMacAddress(matchesMac[2]);
			this.context = context;
			zebraConnector = new BluetoothLeStatusZebraConnectorImpl(macAddress, context);
			MACAddress = macAddress;
			maxTimeoutForRead = BTLE_DEFAULT_MAX_TIMEOUT_FOR_READ;
			timeToWaitForMoreData = BTLE_DEFAULT_MAX_TIME_TO_WAIT_FOR_MORE_DATA;
		}

		protected BluetoothLeStatusConnection (ConnectionInfo connectionInfo) : this (connectionInfo, null)
		{
		}

		public override void Open()
		{
			// Discovery is cancelled first. The name lookup only runs after base.Open succeeds.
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
			if (this.Connected)
			{
				// Only a still-connected link pays the 5 s wait before the base closes.
				Sleeper.Sleep(5000);
			}
			FriendlyName = "";
			base.Close();
		}

		public override String ToString()
		{
			return "BluetoothLeStatus:" + MACAddress + ":" + FriendlyName;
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
				// An address Android refuses surfaces as ConnectionException, losing the original
				// exception object.
				return BluetoothAdapter.DefaultAdapter.GetRemoteDevice(MACAddress).Name;
			}
			catch (Java.Lang.IllegalArgumentException e) {

				throw new ConnectionException("Error reading from connection: " + e.Message);
			}
		}

		public override ConnectionReestablisher GetConnectionReestablisher(long thresholdTime)
		{
			return new BluetoothLeStatusConnectionReestablisher(this, thresholdTime);
		}

		public override int ReadChar() {
			try {
				// One byte per call, -1 at end of stream. Any error is wrapped with the original
				// as inner exception.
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
			set {
				context = value;
				// The cast to BluetoothLeZebraConnectorImpl holds because the status connector
				// derives from it and inherits the same Context setter.
				if (zebraConnector != null)
				{
					((BluetoothLeZebraConnectorImpl)zebraConnector).Context = value;
				}
			}
		}
	}
}
