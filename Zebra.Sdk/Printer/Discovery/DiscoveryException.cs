/*
 * An Exception subclass that adds only a constructor taking a message.
 */
namespace Zebra.Sdk.Printer.Discovery
{
	using System;

	public class DiscoveryException : Exception
	{
		public DiscoveryException(string message) : base(message)
		{
		}
	}
}
