/*
 * Connects to a printer's TCP status port through its own TcpZebraConnectorImpl, reusing
 * TcpConnection's description parsing.
 */
namespace Zebra.Sdk.Comm
{
	using System.Text.RegularExpressions;
	using Zebra.Sdk.Comm.Internal;

	/// <summary>A connection to a printer's TCP status port.</summary>
	public class TcpStatusConnection : ConnectionStatusA
	{
		public const int DEFAULT_STATUS_TCP_PORT = 9200;
		protected string address;
		protected int port;

		public TcpStatusConnection(string address, int port)
		{
			this.address = address;
			this.port = port;
			zebraConnector = new TcpZebraConnectorImpl(address, port);
		}

		protected TcpStatusConnection(ConnectionInfo connectionInfo) : this(TcpConnection.ParseDescription("TCP_STATUS", connectionInfo))
		{
		}

		private TcpStatusConnection(Match m) : this(m.Groups[2].Value, TcpConnection.Port(m, 3, DEFAULT_STATUS_TCP_PORT))
		{
		}

		public override string SimpleConnectionName => address + ":" + port;

		public override string ToString()
		{
			return "TCP_STATUS:" + address + ":" + port;
		}
	}
}
