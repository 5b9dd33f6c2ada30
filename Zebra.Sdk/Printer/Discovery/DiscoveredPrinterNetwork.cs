namespace Zebra.Sdk.Printer.Discovery
{
	using System.Collections.Generic;
	using Zebra.Sdk.Comm;

	/// <summary>A printer found on the network; its map holds the discovery answer's keys (ADDRESS, PORT_NUMBER, ...).</summary>
	public class DiscoveredPrinterNetwork : DiscoveredPrinter
	{
		public DiscoveredPrinterNetwork(Dictionary<string, string> discoveryDataMap)
			: base(discoveryDataMap.GetValueOrDefault("ADDRESS"))
		{
			foreach (var entry in discoveryDataMap)
			{
				discoSettings[entry.Key] = entry.Value;
			}
		}

		private int Port => int.TryParse(discoSettings.GetValueOrDefault("PORT_NUMBER"), out var port) ? port : TcpConnection.DEFAULT_ZPL_TCP_PORT;

		public override Connection GetConnection()
		{
			return new TcpConnection(Address, Port);
		}
	}
}
