/*
 * Opens a BLE connection to one printer by MAC address. Open builds a ZebraBluetoothLeSocket with
 * two fixed characteristic UUIDs, connects it, pauses, and returns it as a ZebraSocket.
 */
using Java.Util;
using Android.Content;
using System.IO;
using Zebra.Sdk.Util.Internal;
using Zebra.Sdk.Comm;

namespace Zebra.Sdk.Comm.Internal.Btle
{
    internal class BluetoothLeZebraConnectorImpl : ZebraConnector
    {
        private static readonly UUID PARSER_DATA_FROM_PRINTER_CHAR_UUID = UUID.FromString("38eb4a81-c570-11e3-9507-0002a5d5c51b");
        private static readonly UUID PARSER_DATA_TO_PRINTER_CHAR_UUID = UUID.FromString("38eb4a82-c570-11e3-9507-0002a5d5c51b");

        protected string macAddress;
        protected Context context;

        public BluetoothLeZebraConnectorImpl(string macAddress, Context context)
        {
            this.macAddress = macAddress;
            this.context = context;
        }

        public ZebraSocket Open()
        {
            var socket = new ZebraBluetoothLeSocket(macAddress, context, PARSER_DATA_FROM_PRINTER_CHAR_UUID, PARSER_DATA_TO_PRINTER_CHAR_UUID);
            try
            {
                socket.Connect();
                // Waits one second after Connect returns before the socket is handed to the
                // caller.
                Sleeper.Sleep(1000);
                return socket;
            }
            catch (IOException e)
            {
                // Only the message of the IOException is carried into the ConnectionException.
                throw new ConnectionException(e.Message);
            }
        }

        /// <summary>
        /// Write-only, and the new context is passed to the sockets built by later Open calls.
        /// </summary>
        public Context Context
        {
            set { this.context = value;  }
        }
    }
}
