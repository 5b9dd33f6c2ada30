namespace Zebra.Sdk.Printer
{
	using Zebra.Sdk.Comm;

	public static class ZebraPrinterFactory
	{
		public static ZebraPrinter GetInstance(Connection c)
		{
			return new LinkOsPrinter(c);
		}

		public static ZebraPrinterLinkOs CreateLinkOsPrinter(ZebraPrinter p)
		{
			return p as ZebraPrinterLinkOs ?? new LinkOsPrinter(p.Connection);
		}

		public static ZebraPrinterLinkOs GetLinkOsPrinter(Connection c)
		{
			return CreateLinkOsPrinter(GetInstance(c));
		}

		private class LinkOsPrinter : ZebraPrinterLinkOs
		{
			public LinkOsPrinter(Connection connection)
			{
				Connection = connection;
			}

			public Connection Connection { get; }
		}
	}
}
