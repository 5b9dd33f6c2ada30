namespace Zebra.Sdk.Comm
{
	using System.Text.RegularExpressions;
	using Zebra.Sdk.Comm.Internal;

	/// <summary>A connection to a printer's TCP printing port.</summary>
	public class TcpConnection : ConnectionA
	{
		public const int DEFAULT_ZPL_TCP_PORT = 9100;
		protected string address;
		protected int port;

		public TcpConnection(string address, int port)
		{
			this.address = address;
			this.port = port;
			zebraConnector = new TcpZebraConnectorImpl(address, port);
		}

		protected TcpConnection(ConnectionInfo connectionInfo) : this(ParseDescription("TCP", connectionInfo))
		{
		}

		private TcpConnection(Match m) : this(m.Groups[2].Value, Port(m, 3, DEFAULT_ZPL_TCP_PORT))
		{
		}

		public override string SimpleConnectionName => address + ":" + port;

		public override string ToString()
		{
			return "TCP:" + address + ":" + port;
		}

		/// <summary>
		/// Reads "[PREFIX:]address[:port[:port2]]": group 2 is the address, groups 3 and 4 the ports. Without the
		/// prefix the address must be dotted (an IPv4 address or a dotted name), so Bluetooth descriptions,
		/// bare MAC addresses among them, are left to their own classes.
		/// </summary>
		internal static Match ParseDescription(string prefix, ConnectionInfo connectionInfo, bool twoPorts = false)
		{
			string data = connectionInfo.GetMyData() ?? "";
			var m = Regex.Match(data, "^\\s*(" + prefix + ":)?([^:\\s]+)(?::(\\d+))?" + (twoPorts ? "(?::(\\d+))?" : "") + "\\s*$");
			if (!m.Success || (!m.Groups[1].Success && !m.Groups[2].Value.Contains('.')))
			{
				throw new NotMyConnectionDataException(prefix + " connection doesn't understand " + data);
			}
			return m;
		}

		internal static int Port(Match m, int group, int defaultPort)
		{
			return m.Groups[group].Success ? int.Parse(m.Groups[group].Value) : defaultPort;
		}
	}
}
