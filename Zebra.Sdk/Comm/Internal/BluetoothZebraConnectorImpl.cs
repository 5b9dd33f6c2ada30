/*
 * Opens a fresh secure RFCOMM socket to a Bluetooth printer on each Open call, using the service
 * UUID chosen from the channel given at construction. It matches the insecure connector except for
 * the socket factory method it calls.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using Android.Bluetooth;
    using Java.Util;
    using Zebra.Sdk.Comm;

    /// <summary>Opens a secure Bluetooth socket to a printer channel.</summary>
    class BluetoothZebraConnectorImpl: ZebraConnector
    {
        private readonly string macAddress;

        /// <summary>
        /// Default is the printing channel; only SINGLE_CHANNEL_STATUS switches to the status UUID.
        /// </summary>
        private readonly string channelId = BluetoothUuids.PRINTING_CHANNEL_ID;

        public BluetoothZebraConnectorImpl(string macAddress, ConnectionChannel channel)
        {
            this.macAddress = macAddress;
            if (channel == ConnectionChannel.SINGLE_CHANNEL_STATUS)
            {
                this.channelId = BluetoothUuids.STATUS_CHANNEL_ID;
            }
        }

        public ZebraSocket Open()
        {
            try
            {
                // GetRemoteDevice throws an argument exception for an invalid MAC, and that
                // exception passes through unconverted. I/O failures in Connect become
                // ConnectionException, with the original as the inner exception.
                BluetoothDevice remoteDevice = BluetoothAdapter.DefaultAdapter.GetRemoteDevice(macAddress);
                BluetoothSocket sock = remoteDevice.CreateRfcommSocketToServiceRecord(UUID.FromString(channelId));
                ZebraBluetoothSocket rfcomm = new ZebraBluetoothSocket(sock);
                rfcomm.Connect();
                return rfcomm;
            }
            catch (Java.IO.IOException e)
            {
                throw new ConnectionException(e.Message, e);
            }
        }
    }
}
