namespace Zebra.Sdk.Printer
{
	/// <summary>A printer reached over a connection.</summary>
	public interface ZebraPrinter
	{
	}
}
