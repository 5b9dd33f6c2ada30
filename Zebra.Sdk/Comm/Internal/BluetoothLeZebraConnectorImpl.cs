/*
 * Creates and connects the BLE socket for a printer's data channel, using the stored MAC address,
 * the Android context and a fixed pair of characteristic UUIDs. Each Open call builds a new socket
 * and waits 1 s after connecting before returning it. Connect failures come back as
 * ConnectionException. Context can be replaced between opens.
 */
using Android.Bluetooth;
using System;
using Zebra.Sdk.Util.Internal;
using Java.Util;
using Zebra.Sdk.Comm;

namespace Zebra.Sdk.Comm.Internal
{
    internal class BluetoothLeZebraConnectorImpl : ZebraConnector
    {
        private static UUID PARSER_DATA_FROM_PRINTER_CHAR_UUID = UUID.FromString("38eb4a81-c570-11e3-9507-0002a5d5c51b");
        private static UUID PARSER_DATA_TO_PRINTER_CHAR_UUID = UUID.FromString("38eb4a82-c570-11e3-9507-0002a5d5c51b");

        /// <summary>
        /// Protected, so the status connector reuses the same address and context when it builds
        /// its own socket.
        /// </summary>
        protected string? macAddress;
        protected Android.Content.Context? context;   
        public BluetoothLeZebraConnectorImpl(String macAddress, Android.Content.Context context)
        {
            this.macAddress = macAddress;
            this.context = context;
        }
        public ZebraSocket Open()
        {
            // The first UUID is the read (from-printer) side and the second the write (to-printer)
            // side.
            ZebraBluetoothLeSocket bleSocket = new ZebraBluetoothLeSocket(macAddress, context, PARSER_DATA_FROM_PRINTER_CHAR_UUID, PARSER_DATA_TO_PRINTER_CHAR_UUID);
            try
            {
                bleSocket.Connect();

                // Android will throw a 133 error (and the connection), with no callback to my knowledge, if you open and close a BLE connection "too quickly"
                Sleeper.Sleep(1000);

                return bleSocket;
            }
            catch (System.IO.IOException e)
            {
                // Only the message survives; the IOException itself is not kept as an inner
                // exception.
                throw new ConnectionException(e.Message);
            }
        }
        /// <summary>
        /// Set-only: the new context is used by the next Open and does not touch a socket that is
        /// already open.
        /// </summary>
        public global::Android.Content.Context Context {
            set { context = value; } 
        }
    }
}
