/*
 * Builds both TCP channels for one address. The description form reads two optional ports,
 * defaulting to 9100 for printing and 9200 for status.
 */
namespace Zebra.Sdk.Comm
{
	using System.Text.RegularExpressions;
	using Zebra.Sdk.Comm.Internal;

	/// <summary>A TCP printing channel and a TCP status channel to one printer.</summary>
	public class MultichannelTcpConnection : MultichannelConnection
	{
		public MultichannelTcpConnection(string address, int printingPort, int statusPort)
		{
			raw = new TcpConnection(address, printingPort);
			settings = new TcpStatusConnection(address, statusPort);
		}

		/// <summary>Understands "TCP_MULTI:address[:printingPort[:statusPort]]" and "address:printingPort:statusPort".</summary>
		protected MultichannelTcpConnection(ConnectionInfo connectionInfo) : this(TcpConnection.ParseDescription("TCP_MULTI", connectionInfo, true))
		{
		}

		private MultichannelTcpConnection(Match m)
			: this(m.Groups[2].Value, TcpConnection.Port(m, 3, TcpConnection.DEFAULT_ZPL_TCP_PORT), TcpConnection.Port(m, 4, TcpStatusConnection.DEFAULT_STATUS_TCP_PORT))
		{
			if (!m.Groups[1].Success && !m.Groups[4].Success)
			{
				throw new NotMyConnectionDataException("TCP_MULTI connection doesn't understand " + m.Value);
			}
		}

		public override string SimpleConnectionName => raw.SimpleConnectionName;

		public override string ToString()
		{
			return "TCP_MULTI:" + raw.SimpleConnectionName + "/" + settings.SimpleConnectionName;
		}
	}
}
