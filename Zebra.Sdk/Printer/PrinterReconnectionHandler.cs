namespace Zebra.Sdk.Printer
{
	/// <summary>Told by a reestablisher when the printer it waited for is back.</summary>
	public interface PrinterReconnectionHandler
	{
		void PrinterOnline(ZebraPrinterLinkOs printer, string firmwareVersion);
	}
}
