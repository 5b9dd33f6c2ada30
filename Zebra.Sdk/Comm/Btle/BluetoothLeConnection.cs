namespace Zebra.Sdk.Comm.Btle
{
    using System;
    using Zebra.Sdk.Util;
    using Zebra.Sdk.Util.Internal;
    using Zebra.Sdk.Comm.Internal;
    using System.Collections.Generic;
    using Android.Content;
    using Android.Bluetooth;
    using Zebra.Sdk.Comm.Internal.Btle;
    using Zebra.Sdk.Comm.Btle.Internal;
    /// <summary>
    /// Bluetooth Low Energy connection to a printer
    /// </summary>
    public class BluetoothLeConnection : ConnectionA
    {
        /// <summary>
        /// Gets or sets the friendly name of the connected peripheral device.
        /// </summary>
        /// <value>
        /// The friendly name of the connected peripheral device.
        /// </value>
        public String FriendlyName { get; private set; } = "";
        /// <summary>
        /// FriendlyName is empty until Open reads it and is cleared again by Close.
        /// </summary>
        public override String SimpleConnectionName => MACAddress + ":" + FriendlyName;
        /// <summary>Gets the MAC address of the printer</summary>
        public String MACAddress { get; }
        private Context context = null;
        private static string GetConnectionBuilderPrefix()
        {
            return "BTLE";
        }
        /// <summary>
        /// Initializes a new instance of the BluetoothLeConnection class based on its MAC address.
        /// </summary>
        /// <remarks>
        /// Defaults maxTimeoutForRead to ConnectionA.DEFAULT_MAX_TIMEOUT_FOR_READ and timeToWaitForMoreData to ConnectionA.DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA.
        /// </remarks>
        /// <param name="macAddress">The MAC address of the printer</param>
        public BluetoothLeConnection(String macAddress)
        : this(macAddress, DEFAULT_MAX_TIMEOUT_FOR_READ, DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the BluetoothLeConnection class based on its MAC address.
        /// You may need to pass an android context in order to connect the printer.
        /// If you are already connected to a BLE printer then this will silently fail and the original context will remain.
        /// </summary>
        /// <remarks>
        /// Defaults maxTimeoutForRead to ConnectionA.DEFAULT_MAX_TIMEOUT_FOR_READ and timeToWaitForMoreData to ConnectionA.DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA.
        /// </remarks>
        /// <param name="macAddress">The MAC address of the printer.</param>
        /// <param name="context">The android context from the app to connect the GATT client to the GATT server for this BLE printer.</param>
        public BluetoothLeConnection(String macAddress, Context context)
        : this(macAddress, DEFAULT_MAX_TIMEOUT_FOR_READ, DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA, context)
        {
        }
        /// <summary>
        /// Initializes a new instance of the BluetoothLeConnection class based on its MAC address.
        /// You may need to pass an android context in order to connect the printer.
        /// If you are already connected to a BLE printer then this will silently fail and the original context will remain.
        /// </summary>
        /// <param name="macAddress">The MAC address of the printer</param>
        /// <param name="maxTimeoutForRead">The maximum amount of time to wait (in milliseconds) for response from the printer when read is called.</param>
        /// <param name="timeToWaitForMoreData">The amount of time to wait (in milliseconds) for more data to be received, after some bytes have already been received.</param>
        /// <param name="context">The android context from the app to connect the GATT client to the GATT server for this BLE printer.</param>
        public BluetoothLeConnection(String macAddress, int maxTimeoutForRead, int timeToWaitForMoreData, Context context)
        : this(new Zebra.Sdk.Comm.Internal.Btle.BluetoothLeZebraConnectorImpl(Zebra.Sdk.Comm.Internal.BluetoothHelper.FormatMacAddress(macAddress), context), Zebra.Sdk.Comm.Internal.BluetoothHelper.FormatMacAddress(macAddress), maxTimeoutForRead, timeToWaitForMoreData, context)
        {
        }
        internal BluetoothLeConnection(ZebraConnector zebraConnector, String macAddress, int maxTimeoutForRead, int timeToWaitForMoreData, Context context)
        {
            this.zebraConnector = zebraConnector;
            this.MACAddress = macAddress;
            this.maxTimeoutForRead = maxTimeoutForRead;
            this.timeToWaitForMoreData = timeToWaitForMoreData;
            this.context = context;
        }
        /// <summary>Initializes a new instance of the BluetoothLeConnection class from connection info.
        /// The data of the connectionInfo should hold a Bluetooth LE MAC address, optionally preceded by the BTLE: prefix.</summary> 
        ///<param name="connectionInfo">The connectionInfo</param>
        ///<exception cref="Zebra.Sdk.Comm.NotMyConnectionDataException">Thrown if the data in the ConnectionInfo does not represent a Bluetooth LE address.</exception>
        protected BluetoothLeConnection(ConnectionInfo connectionInfo)
        : this(connectionInfo, null)
        {
        }
        internal BluetoothLeConnection(ConnectionInfo connectionInfo, Context context)
        {
            String connectionData = connectionInfo.GetMyData();
            // Capture groups: [0] whole match, [1] optional prefix, [2] MAC, so a match gives 3
            // entries.
            String macRegex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2}:[a-fA-F0-9]{2})\\s*$";
            List<String> matches = RegexUtil.GetMatches(macRegex, connectionData);
            if (matches.Count != 3)
            {
                // Second form, where the MAC follows "mBL=" in a query-like string; group 2 holds
                // it.
                String btleRegex = "(.*)mBL=(.*?)&(.*)";
                matches = RegexUtil.GetMatches(btleRegex, connectionData);
                if (matches.Count <= 0)
                {
                    // Last fallback takes any colon-free text as the address; a 12-digit string
                    // gets colons added by FormatMacAddress.
                    String justMyTypeRegex = "^\\s*(" + GetConnectionBuilderPrefix() + ":)?([^:]+)\\s*$";
                    matches = RegexUtil.GetMatches(justMyTypeRegex, connectionData);
                    if (matches.Count <= 0)
                    {
                        throw new Zebra.Sdk.Comm.NotMyConnectionDataException("BTLE Connection doesn't understand " + connectionData);
                    }
                }
            }
            String macAddress = Zebra.Sdk.Comm.Internal.BluetoothHelper.FormatMacAddress(matches[2]);
            this.context = context;
            this.zebraConnector = new Zebra.Sdk.Comm.Internal.Btle.BluetoothLeZebraConnectorImpl(macAddress, this.context);
            MACAddress = macAddress;
            maxTimeoutForRead = ConnectionA.DEFAULT_MAX_TIMEOUT_FOR_READ;
            timeToWaitForMoreData = ConnectionA.DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA;
        }
        public override void Open()
        {
            // Discovery is stopped before connecting.
            CancelBluetoothDiscovery();
            base.Open();
            // Read after opening, so a bad address throws ConnectionException after the link is
            // up.
            FriendlyName = GetFriendlyNameFromDevice();
        }
        private void CancelBluetoothDiscovery()
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter != null)
            {
                adapter.CancelDiscovery();
            }
        }
        public override void Close()
        {
            if (Connected)
            {
                // Waits 5 seconds before closing an open link; Close on a connected link always
                // takes that long.
                Sleeper.Sleep(5000);
            }
            FriendlyName = "";
            base.Close();
        }
        public override String ToString()
        {
            return "BluetoothLe:" + MACAddress + ":" + FriendlyName;
        }
        private String GetFriendlyNameFromDevice()
        {
            try
            {
                return BluetoothAdapter.DefaultAdapter.GetRemoteDevice(MACAddress).Name;
            }
            catch (Java.Lang.IllegalArgumentException iae)
            {
                throw new ConnectionException("Error reading from connection: " + iae.Message);
            }
        }
        public override ConnectionReestablisher GetConnectionReestablisher(long thresholdTime)
        {
            return new Zebra.Sdk.Comm.Btle.Internal.BluetoothLeConnectionReestablisher(this, thresholdTime);
        }
        
        /// <summary>Gets or sets the Android context to use when connecting to get a BluetoothLe connection, e.g. when doing a GATT client connect in the BluetoothLeOpen.</summary>
        public Context Context
        {
            get
            {
                return context;
            }
            set
            {
                // Passed on to the connector too, since the connector keeps its own context for
                // the GATT connect.
                if (this.zebraConnector != null)
                {
                    ((Zebra.Sdk.Comm.Internal.Btle.BluetoothLeZebraConnectorImpl)this.zebraConnector).Context = value;
                }
                context = value;
            }
        }
    }
}
