namespace Zebra.Sdk.Printer
{
	/// <summary>A printer that understands SGD settings.</summary>
	public interface ZebraPrinterLinkOs : ZebraPrinter
	{
	}
}
