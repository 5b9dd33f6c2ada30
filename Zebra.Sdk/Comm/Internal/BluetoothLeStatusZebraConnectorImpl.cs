/*
 * Opens a BLE socket on a different pair of characteristic UUIDs from the base connector. It
 * reuses the stored MAC and context and the same connect, pause and error handling. The class
 * lists ZebraConnector again, so interface calls to Open map to this hiding Open rather than the
 * base one.
 */
using Android.Bluetooth;
using Zebra.Sdk.Util.Internal;
using Java.Util;
using Zebra.Sdk.Comm;

namespace Zebra.Sdk.Comm.Internal
{
    internal class BluetoothLeStatusZebraConnectorImpl : BluetoothLeZebraConnectorImpl, ZebraConnector
    {
        private static readonly UUID PARSER_DATA_FROM_PRINTER_CHAR_JSON_STATUS_UUID = UUID.FromString("38eb4a83-c570-11e3-9507-0002a5d5c51b");
        private static readonly UUID PARSER_DATA_TO_PRINTER_CHAR_JSON_STATUS_UUID = UUID.FromString("38eb4a84-c570-11e3-9507-0002a5d5c51b");
        
        public BluetoothLeStatusZebraConnectorImpl(string macAddress, Android.Content.Context context) : base(macAddress, context)
        {
        }
        public new ZebraSocket Open()
        {
            // The first UUID is the read (from-printer) side and the second the write (to-printer)
            // side, matching the base connector's argument order.
            ZebraBluetoothLeSocket bleSocket = new ZebraBluetoothLeSocket(macAddress, context, PARSER_DATA_FROM_PRINTER_CHAR_JSON_STATUS_UUID, PARSER_DATA_TO_PRINTER_CHAR_JSON_STATUS_UUID);
            try
            {
                bleSocket.Connect();

                // Android will throw a 133 error (and the connection), with no callback to my knowledge, if you open and close a BLE connection "too quickly"
                Sleeper.Sleep(1000);

                return bleSocket;
            }
            catch (System.IO.IOException e)
            {
                // An IOException from Connect becomes a ConnectionException with only its message.
                // The socket is not returned in that case.
                throw new ConnectionException(e.Message);
            }
        }
    }
}
