/*
 * GetInstance ignores the connection and always returns a new LinkOsPrinter, so GetLinkOsPrinter
 * never gives null; CreateLinkOsPrinter gives null for any other printer.
 */
namespace Zebra.Sdk.Printer
{
	using Zebra.Sdk.Comm;

	public static class ZebraPrinterFactory
	{
		public static ZebraPrinter GetInstance(Connection c)
		{
			return new LinkOsPrinter();
		}

		public static ZebraPrinterLinkOs CreateLinkOsPrinter(ZebraPrinter p)
		{
			return p as ZebraPrinterLinkOs;
		}

		public static ZebraPrinterLinkOs GetLinkOsPrinter(Connection c)
		{
			return CreateLinkOsPrinter(GetInstance(c));
		}

		private class LinkOsPrinter : ZebraPrinterLinkOs
		{
		}
	}
}
