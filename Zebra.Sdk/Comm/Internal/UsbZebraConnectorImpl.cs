/*
 * Opens a USB link to a printer by creating a new socket for the stored manager and device on each
 * Open call and connecting it.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using System.IO;
    using Android.Hardware.Usb;
    /// <summary>Opens a USB socket to a printer.</summary>
    class UsbZebraConnectorImpl: ZebraConnector
    {
        private readonly UsbDevice device;
        private readonly UsbManager manager;
        public UsbZebraConnectorImpl(UsbManager manager, UsbDevice device)
        {
            this.manager = manager;
            this.device = device;
        }
        public ZebraSocket Open()
        {
            ZebraUsbSocket socket = new ZebraUsbSocket(manager, device);
            try
            {
                socket.Connect();
            }
            catch (IOException)
            {
                // The IOException is replaced by a fixed message, so its detail is not passed on.
                throw new Zebra.Sdk.Comm.ConnectionException("Cannot open USB Connection");
            }
            return socket;
        }
    }
}
