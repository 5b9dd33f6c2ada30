#pragma warning disable 1591

namespace Zebra.PrinterSetup.Droid {
	
	
	public partial class Resource {
		
		public partial class Style {
			
			// aapt resource value: 0x7f110000
			public const int AppTheme = 2131820544;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
