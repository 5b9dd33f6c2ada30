namespace Zebra.Sdk.Comm
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using Android.Content;
    using Android.Hardware.Usb;
    using Zebra.Sdk.Comm.Internal;
    using Zebra.Sdk.Printer.Discovery;
    using Zebra.Sdk.Util.Internal;
    /// <summary>Defines a connection that uses USB to communicate with a printer.</summary>
    public class UsbConnection : ConnectionA
    {
        /// <summary>
        /// Card printers get a larger write chunk than the base default; Write applies it whenever
        /// the attributes mark a card printer.
        /// </summary>
        private const int MAX_CARD_USB_WRITE_SIZE = 16 * 1024;
        /// <summary>Gets or sets the USB manager.</summary>
        /// <value>The USB manager.</value>
        public UsbManager Manager { get; set; } = null;
        private UsbDevice device;
        /// <summary>Gets the name of the device.</summary>
        /// <value>The name of the device.</value>
        public string DeviceName => device.DeviceName;
        public override string SimpleConnectionName => DeviceName;
        /// <summary>Gets manufacturer of the printer.</summary>
        /// <value>The manufacturer.</value>
        public override string Manufacturer
        {
            get
            {
                // Stays empty when the device map could not be loaded in the constructor or holds
                // no entries.
                string manufacturer = "";

                if (ConnectionAttributes != null && ConnectionAttributes.Count > 0)
                {
                    // Stays empty too when the map has entries but no MFG key.
                    manufacturer = ConnectionAttributes.GetValueOrDefault("MFG", "");
                }

                return manufacturer;
            }
        }

        /// <summary>Gets or sets the serial number.</summary>
        /// <value>The serial number.</value>
        public virtual String SerialNumber { get; set; } = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbConnection" /> class.
        /// </summary>
        /// <param name = "manager">The USB manager.</param>
        /// <param name = "device">The USB device.</param>
        public UsbConnection(UsbManager manager, UsbDevice device)
        : this(manager, device, DEFAULT_MAX_TIMEOUT_FOR_READ, DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA)
        {
        }

        /// <summary>Gets or sets the permission requestor.</summary>
        /// <value>The permission requestor.</value>
        public UsbPermissionRequestor PermissionRequestor { get; set; } = null;

        /// <summary>Gets the connection attributes.</summary>
        /// <value>The connection attributes.</value>
        internal Dictionary<String, String> ConnectionAttributes { get; private set; } = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbConnection" /> class.
        /// </summary>
        /// <param name = "manager">The USB manager.</param>
        /// <param name = "device">The USB device.</param>
        /// <param name = "maxTimeoutForRead">The read timeout.</param>
        /// <param name = "timeToWaitForMoreData">The amount of time to wait for more data.</param>
        public UsbConnection(UsbManager manager, UsbDevice device, int maxTimeoutForRead, int timeToWaitForMoreData)
        {
            this.Manager = manager;
            this.device = device;
            this.zebraConnector = new UsbZebraConnectorImpl(manager, device);
            this.maxTimeoutForRead = maxTimeoutForRead;
            this.timeToWaitForMoreData = timeToWaitForMoreData;
            try
            {
                // Failure to open the device here (no permission yet) is swallowed: SerialNumber
                // stays empty and the map empty, so the connection still works once it can open.
                LoadDeviceMap();
            }
            catch (ConnectionException)
            {
                ConnectionAttributes = new Dictionary<String, String>();
            }
        }

        public override string ToString()
        {
            return "USB:" + DeviceName;
        }

        /// <summary>
        /// Card printers get no reestablisher, so callers must handle a null return.
        /// </summary>
        public override ConnectionReestablisher GetConnectionReestablisher(long thresholdTime)
        {
            if (UsbUtils.IsCardPrinter(ConnectionAttributes))
            {
                return null;
            }

            return new UsbConnectionReestablisher(this, thresholdTime);
        }

        /// <summary>
        /// Loads the device serial number.
        /// </summary>
        private void LoadSerialNumber()
        {
            // Order of sources: the device ID string first, then a getvar query to the printer,
            // then MODEL as a last resort.
            if (ConnectionAttributes.ContainsKey("SERIAL_NUMBER"))
            {
                SerialNumber = ConnectionAttributes["SERIAL_NUMBER"]; // This will be the serial number from the USB device ID String.
            }
            if (string.IsNullOrEmpty(SerialNumber)) // Some printers don't have this setting in USB Device ID so continue on.
            {
                SerialNumber = GetSerialNumberFromDevice();
                // GetSerialNumberFromDevice returns "" on any connection error or for card
                // printers, which is what sends control to the MODEL fallback.
                if (SerialNumber == "")
                {
                    if (ConnectionAttributes.ContainsKey("MODEL"))
                    {
                        SerialNumber = ConnectionAttributes["MODEL"]; // Certain older printers don't have device.unique_id (serial number). Use MODEL instead.
                    }
                }
                // Written back so the map and the property agree, even when the final value is
                // still empty.
                ConnectionAttributes["SERIAL_NUMBER"] = SerialNumber;
            }
        }

        /// <summary>
        /// Loads the device maps.
        /// </summary>
        private void LoadDeviceMap()
        {
            // The map must be set before LoadSerialNumber, which reads it and may open the
            // connection again.
            ConnectionAttributes = LoadDeviceIdMap(DeviceName);
            LoadSerialNumber();
        }

        /// <summary>
        /// Loads all device attributes.
        /// </summary>
        /// <param name = "symbolicName">The device name.</param>
        private Dictionary<String, String> LoadDeviceIdMap(string symbolicName)
        {
            OrderedDictionary map = new OrderedDictionary();

            // Seeds SERIAL_NUMBER from the device name; the device ID string read below overwrites
            // it when it carries SN.
            UsbUtils.AddSymbolicNameAttributesToMap(symbolicName, map);

            // Update map with pid and vid.
            map.Add("pid", Convert.ToString(device.ProductId));
            map.Add("vid", Convert.ToString(device.VendorId));

            // Get device ID string and augment the supplied Dictionary instance.
            try
            {
                // Opens the connection just to read the device ID string; the finally always
                // closes it, so the connection is closed again when the constructor returns.
                Open();
                String deviceIdString = ((ZebraUsbSocket)commLink).GetDeviceIdString();
                UsbUtils.AddDeviceIdAttributesToMap(map, deviceIdString);

                if (UsbUtils.IsZMotifPrinter(map)) // ZMotif printers must be interrogated for serial number via other method.
                {
                    // Runs before the key check below, so a missing SERIAL_NUMBER gives a null
                    // input; DecodeZmotifSerialNumber then returns it unchanged.
                    String serialNumber = UsbUtils.DecodeZmotifSerialNumber((String)map["SERIAL_NUMBER"]);

                    if (map.Contains("SERIAL_NUMBER"))
                    {
                        map["SERIAL_NUMBER"] = serialNumber;
                    }
                    else
                    {
                        map.Add("SERIAL_NUMBER", serialNumber);
                    }
                }
            }
            finally
            {
                Close();
            }

            // Every key and value added above is a string, so these casts hold.
            Dictionary<String, String> stringValuesMap =
                map.Cast<DictionaryEntry>().ToDictionary((kvp) => (String)kvp.Key, (kvp) => (String)kvp.Value);

            return stringValuesMap;
        }

        /// <summary>Fetches the serial number from the device.</summary>
        /// <returns>The serial number.</returns>
        private String GetSerialNumberFromDevice()
        {
            String serialNumber = "";

            // Card printers are not sent the getvar command; they keep an empty serial here.
            if (!UsbUtils.IsCardPrinter(ConnectionAttributes))
            {
                try
                {
                    Open();
                    // Asks the printer for device.unique_id; the quoted reply is stripped of its
                    // quotes below.
                    Write(System.Text.Encoding.UTF8.GetBytes("! U1 getvar \"device.unique_id\"\r\n"));
                    String response = System.Text.Encoding.UTF8.GetString(Read());
                    if (!string.IsNullOrEmpty(response))
                    {
                        serialNumber = StringUtilities.StripQuotes(response);
                    }
                }
                catch (ConnectionException)
                {
                }
                finally
                {
                    // A failing close is ignored too, so this method never throws
                    // ConnectionException.
                    try
                    {
                        Close();
                    }
                    catch (ConnectionException)
                    {
                    }
                }
            }
            return serialNumber;
        }

        public override byte[] Read(int maxBytesToRead)
        {
            byte[] bytes = null;

            // Requests above one byte read straight from the USB input stream into a buffer of the
            // full requested size, which is then cut to the byte count read.
            if (maxBytesToRead > 1)
            {
                bytes = new Byte[maxBytesToRead];
                try
                {
                    var read = ((ZebraUsbSocket)commLink).GetInputStream().BaseStream.Read(bytes, 0, bytes.Length);
                    Array.Resize(ref bytes, Math.Max(read, 0));
                }
                catch (System.IO.IOException e)
                {
                    // Wrapped so callers only see ConnectionException, as with the other
                    // transports.
                    throw new ConnectionException(e.Message, e);
                }
            }
            else
            {
                bytes = base.Read(maxBytesToRead);
            }

            return bytes;
        }

        public override void Write(byte[] data, int offset, int length)
        {
            if (UsbUtils.IsCardPrinter(ConnectionAttributes))
            {
                // Set before base.Write so the chunk size is in place for this call and every
                // later one.
                MaxDataToWrite = MAX_CARD_USB_WRITE_SIZE;
            }
            base.Write(data, offset, length);
        }
    }
}
