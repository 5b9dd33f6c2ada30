#pragma warning disable 1591

namespace Zebra.PrinterSetup.Droid {
	
	
	public partial class Resource {
		
		public partial class Layout {
			
			// aapt resource value: 0x7f0b0000
			public const int Tabbar = 2131427328;
			
			// aapt resource value: 0x7f0b0001
			public const int Toolbar = 2131427329;
		}
	}
}
#pragma warning restore 1591
