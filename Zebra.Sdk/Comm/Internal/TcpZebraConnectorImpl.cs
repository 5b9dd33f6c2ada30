/*
 * Makes and connects a new ZebraNetworkSocket on each Open, for the address and port fixed at
 * construction.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using System.Net.Sockets;

    /// <summary>Opens a TCP socket to a printer port.</summary>
    internal class TcpZebraConnectorImpl : ZebraConnector
    {
        private readonly string address;
        private readonly int port;

        public TcpZebraConnectorImpl(string address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public ZebraSocket Open()
        {
            var socket = new ZebraNetworkSocket(address, port);
            try
            {
                socket.Connect();
            }
            catch (SocketException e)
            {
                // Only SocketException is wrapped here; ConnectionA.Open wraps other exceptions.
                throw new ConnectionException("Could not connect to " + address + ":" + port + ": " + e.Message, e);
            }
            return socket;
        }
    }
}
