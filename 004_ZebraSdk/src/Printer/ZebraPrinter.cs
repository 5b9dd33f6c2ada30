namespace Zebra.Sdk.Printer
{
	using Zebra.Sdk.Comm;

	/// <summary>A printer reached over a connection.</summary>
	public interface ZebraPrinter
	{
		Connection Connection { get; }
	}

	/// <summary>A printer that understands SGD settings.</summary>
	public interface ZebraPrinterLinkOs : ZebraPrinter
	{
	}

	/// <summary>Told by a reestablisher when the printer it waited for is back.</summary>
	public interface PrinterReconnectionHandler
	{
		void PrinterOnline(ZebraPrinterLinkOs printer, string firmwareVersion);
	}
}
