namespace Zebra.Sdk.Comm
{
	using Zebra.Sdk.Printer;

	/// <summary>Waits for a printer that went away to come back, then reports it to the handler.</summary>
	public interface ConnectionReestablisher
	{
		void ReestablishConnection(PrinterReconnectionHandler handler);
	}
}
