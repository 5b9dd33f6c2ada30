namespace Zebra.Sdk.Printer.Discovery
{
	/// <summary>
	/// Told of each printer a discoverer finds, then DiscoveryFinished once, or DiscoveryError instead.
	/// </summary>
	public interface DiscoveryHandler
	{
		void FoundPrinter(DiscoveredPrinter printer);
		void DiscoveryFinished();
		void DiscoveryError(string message);
	}
}
