/*
 * Error type of the connection layer; platform failures arrive wrapped as its inner exception.
 */
namespace Zebra.Sdk.Comm
{
	using System;

	public class ConnectionException : Exception
	{
		public ConnectionException(string message) : base(message)
		{
		}

		public ConnectionException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
