/*
 * Exposes an Android USB printer as a ZebraSocket. Connect picks the bulk IN and OUT endpoints of
 * interface 0, claims that interface, and wraps the endpoints in UsbInputStream and
 * UsbOutputStream, so the stream getters return null before Connect. UsbInputStream queues bytes
 * from 4096-byte bulk reads, and UsbOutputStream turns each write into bulk transfers.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using Android.Hardware.Usb;
using Java.Nio;      

namespace Zebra.Sdk.Comm.Internal
{
    /// <summary>
    /// Wrapper class for USB sockets.
    /// </summary>
    internal class ZebraUsbSocket : ZebraSocket
    {
        UsbManager usbManager;
        UsbDevice device;

        UsbEndpoint outEndpoint;
        UsbEndpoint inEndpoint;

        UsbDeviceConnection connection;
        UsbInterface usbInterface;

        BinaryWriter outputStream;
        BinaryReader inputStream;

        public ZebraUsbSocket(UsbManager manager, UsbDevice device)
        {
            this.usbManager = manager;
            this.device = device;
        }

        public void Connect()
        {
            usbInterface = device.GetInterface(0);
            // If several bulk endpoints share a direction, the last one in endpoint order is kept,
            // because each match overwrites the field.
            for (int i = 0; i < usbInterface.EndpointCount; i++)
            {
                var endpoint = usbInterface.GetEndpoint(i);
                if (endpoint.Direction == UsbAddressing.Out && endpoint.Type == UsbAddressing.XferBulk)
                {
                    outEndpoint = endpoint;
                }
                else if (endpoint.Direction == UsbAddressing.In && endpoint.Type == UsbAddressing.XferBulk)
                {
                    inEndpoint = endpoint;
                }
            }

            connection = usbManager.OpenDevice(device);
            // The true argument forces the claim, and if the claim fails the newly opened
            // connection is closed before the exception is thrown.
            if (!connection.ClaimInterface(usbInterface, true))
            {
                connection.Close();
                throw new IOException("Failed to claim USB interface");
            }
            
            outputStream = new BinaryWriter(new UsbOutputStream(connection, outEndpoint));
            inputStream = new BinaryReader(new UsbInputStream(connection, inEndpoint));
        }

        public void Close()
        {
            if (!connection.ReleaseInterface(usbInterface))
            {
                // This should never fail. Not sure what we're supposed to do here.
            }
            connection.Close();
        }

        public BinaryWriter GetOutputStream()
        {
            return outputStream;
        }

        public BinaryReader GetInputStream()
        {
            return inputStream;
        }

        internal string GetDeviceIdString()
        {
            var CLASS_SPECIFIC_INTERFACE = 0xA1;
            var CONNECTION_INTERFACE = 0;
            var CONNECTION_ALTERNATE_SETTING = 0;
            var GET_DEVICE_ID_COMMAND = 0;
            var timeout = 2000;

            var buffer = new byte[256];
            // Sends a class-specific IN control request with request 0, value 0 and index 0 into a
            // 256-byte buffer and waits up to 2000 ms.
            var size = connection.ControlTransfer((UsbAddressing)CLASS_SPECIFIC_INTERFACE, GET_DEVICE_ID_COMMAND, CONNECTION_ALTERNATE_SETTING, CONNECTION_INTERFACE, buffer, buffer.Length, timeout);

            if (size <= 0)
            {
                throw new ConnectionException("Unable to retrieve Device ID");
            }

            // The first two bytes of the reply are skipped: a 20-byte reply decodes 18 bytes from
            // index 2, while a 1-byte reply gives a count of -1, which GetString rejects.
            return Encoding.UTF8.GetString(buffer, 2, size - 2);
        }

        /// <summary>
        /// Reaches through the BinaryReader to the UsbInputStream, so it only works after Connect,
        /// and the value becomes the bulk read timeout in ms.
        /// </summary>
        public void SetReadTimeout(int timeout)
        {
            ((UsbInputStream)inputStream.BaseStream).ReadTimeout = timeout;
        }
    }

    /// <summary>
    /// Class used to emulate InputStream for USB sockets
    /// </summary>
    internal class UsbInputStream : MemoryStream
    {
        UsbDeviceConnection connection;
        readonly UsbEndpoint inEndpoint;

        System.Collections.Queue fifo;

        int readTimeout = 500;

        public UsbInputStream(UsbDeviceConnection connection, UsbEndpoint inEndpoint)
        {
            this.connection = connection;
            this.inEndpoint = inEndpoint;
            fifo = new System.Collections.Queue();
        }

        public override int ReadByte()
        {
            var read = -1;
            // Length is read for its side effect: when the queue is empty it does a bulk read that
            // refills it. If nothing arrives, -1 is returned.
            var length = this.Length;
            if (fifo.Count > 0)
            {
                read = 0xff & (byte)fifo.Dequeue();
            }
            return read;
        }

        /// <summary>
        /// This does not report a stream size. It returns the number of queued bytes, or, when none
        /// are queued, it does a blocking read of up to 4096 bytes, queues them and returns how
        /// many arrived; a failed read returns 0.
        /// </summary>
        public override long Length
        {
            get {
                if (fifo.Count > 0)
                {
                    return fifo.Count;
                }
                else
                {
                    var buffer = new byte[4096];
                    var read = this.Read(buffer);
                    for (int i = 0; i < read; i++)
                    {
                        fifo.Enqueue(buffer[i]);
                    }
                    return read >= 0 ? read : 0;
                }
            }
        }

        public int Read(byte[] destination)
        {
            return Read(destination, 0, destination.Length);
        }

        /// <summary>
        /// Queued bytes are served first and no transfer is made: with 10 queued and a count of 4,
        /// 4 are returned and 6 stay queued. When the queue is empty, it reads up to count bytes
        /// from the device and returns -1 if the transfer fails.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (fifo.Count > 0)
            {
                var read = fifo.Count < count ? fifo.Count : count;
                for (int i = 0; i < read; i++)
                {
                    buffer[offset + i] = (byte)fifo.Dequeue();
                }
                return read;
            }
            else
            {
                var buf = new byte[count];
                var iRead = connection.BulkTransfer(inEndpoint, buf, count, readTimeout);
                if (iRead == -1)
                {
                    return -1;
                }

                for (int i = 0; i < iRead; i++)
                {
                    buffer[offset + i] = buf[i];
                }
                return iRead;
            }
        }

        /// <summary>
        /// Skips data by reading offset bytes into a throwaway buffer with a fixed 500 ms timeout.
        /// It does not consult loc or the queue, and a failed transfer returns 0.
        /// </summary>
        public override long Seek(long offset, SeekOrigin loc)
        {
            var bytesRead = connection.BulkTransfer(inEndpoint, new byte[(int)offset], (int)offset, 500);
            return bytesRead < 0 ? 0 : bytesRead;
        }
        
        /// <summary>
        /// Setter only, and its value is the timeout Read uses for bulk reads; it starts at 500 ms.
        /// </summary>
        public override int ReadTimeout
        {
            set { readTimeout = value; }
        }

        
    }

    /// <summary>
    /// Class used to emulate OutputStream on USB sockets.
    /// </summary>
    internal class UsbOutputStream : MemoryStream
    {
        UsbDeviceConnection connection;
        readonly UsbEndpoint outEndpoint;

        public UsbOutputStream(UsbDeviceConnection connection, UsbEndpoint outEndpoint)
        {
            this.connection = connection;
            this.outEndpoint = outEndpoint;
        }

        /// <summary>
        /// Each byte is sent as its own one-byte bulk transfer with a 500 ms timeout.
        /// </summary>
        public override void WriteByte(byte value)
        {
            connection.BulkTransfer(outEndpoint, new byte[]{value}, 1, 500);
        }

        /// <summary>
        /// One retry is made if the transfer is short or fails, and the bytes not yet sent are
        /// sent again. After a second short write, an exception is thrown.
        /// </summary>
        public void Write(byte[] buffer)
        {
            var result = connection.BulkTransfer(outEndpoint, buffer, buffer.Length, 500);
            if (result != buffer.Length)
            {
                // For a 100-byte buffer, a first result of 60 resends the last 40 bytes, and a
                // first result of -1 counts as 0 sent and resends all 100.
                var sent = Math.Max(result, 0);
                result = sent + connection.BulkTransfer(outEndpoint, buffer.Skip(sent).ToArray(), buffer.Length - sent, 500);
                if (result != buffer.Length)
                {
                    throw new ConnectionException("Error writing to connection: Failed to write all of the data.");
                }
            }
        }

        /// <summary>
        /// Copies count bytes starting at offset into a new array and sends them through
        /// Write(byte[]), so offset 2 with count 3 sends bytes 2, 3 and 4.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.Write(buffer.Skip(offset).Take(count).ToArray());
        }
    }
}
