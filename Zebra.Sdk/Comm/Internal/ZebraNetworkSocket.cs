/*
 * Wraps one TCP socket in a single NetworkStream that serves both reading and writing. Connect
 * must run before the stream getters or Close, because they use the stream it creates.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using System.IO;
    using System.Net.Sockets;

    internal class ZebraNetworkSocket : ZebraSocket
    {
        private readonly string address;
        private readonly int port;
        private Socket socket;
        private NetworkInputStream stream;

        public ZebraNetworkSocket(string address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public void Connect()
        {
            socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(address, port);
            }
            catch
            {
                // A failed connect disposes the socket and rethrows without creating a stream.
                socket.Dispose();
                throw;
            }
            stream = new NetworkInputStream(socket);
        }

        public void Close()
        {
            // The stream owns the socket, so disposing it closes the socket too.
            stream.Dispose();
        }

        public BinaryReader GetInputStream()
        {
            // Each call makes a new reader over the same stream.
            return new BinaryReader(stream);
        }

        public BinaryWriter GetOutputStream()
        {
            return new BinaryWriter(stream);
        }

        /// <summary>Its Length is the count of bytes that can be read now, as the other platform streams give it.</summary>
        private class NetworkInputStream : NetworkStream
        {
            /// <summary>
            /// true hands ownership of the socket to the stream.
            /// </summary>
            public NetworkInputStream(Socket socket) : base(socket, true)
            {
            }

            public override long Length => Socket.Available;
        }
    }
}
