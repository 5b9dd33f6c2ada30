namespace Zebra.Sdk.Printer.Discovery
{
	using System.Collections.Generic;
	using Zebra.Sdk.Comm;

	/// <summary>A printer found by discovery: its address and the data discovery gave about it.</summary>
	public abstract class DiscoveredPrinter
	{
		protected string address;
		protected Dictionary<string, string> discoSettings = new Dictionary<string, string>();

		protected DiscoveredPrinter(string address)
		{
			this.address = address;
		}

		public string Address => address;

		public Dictionary<string, string> DiscoveryDataMap => discoSettings;

		public abstract Connection GetConnection();
	}
}
