/*
 * Hands out one shared IZebraImageFactory through Current, built on first access by Create, and
 * throws NotImplementedException whenever the lazily created value is null.
 */
using System;
using Zebra.Sdk.Graphics.Internal;

namespace Zebra.Sdk.Graphics.Shared
{
	public class ZebraImageFactory
	{
		/// <summary>
		/// PublicationOnly lets threads racing on first access each run Create, but only one result
		/// is kept and returned to all callers.
		/// </summary>
		private static Lazy<IZebraImageFactory> Implementation = new Lazy<IZebraImageFactory>(() => Create(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

		public static IZebraImageFactory Current
		{
			get
			{
				var ret = Implementation.Value;
				if (ret == null)
				{
					throw NotImplementedInReferenceAssembly();
				}
				return ret;
			}
		}

		static IZebraImageFactory Create()
		{
			return new ZebraImageFactoryImpl();
		}

		internal static Exception NotImplementedInReferenceAssembly()
		{
			return new NotImplementedException("This functionality is not implemented in the portable version of this assembly.  You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.");
		}
	}
}
