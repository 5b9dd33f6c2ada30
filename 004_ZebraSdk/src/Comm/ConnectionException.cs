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

	/// <summary>Thrown by a connection built from a description it does not understand.</summary>
	public class NotMyConnectionDataException : ConnectionException
	{
		public NotMyConnectionDataException(string message) : base(message)
		{
		}
	}
}
