namespace Zebra.Sdk.Comm
{
	/// <summary>Thrown by a connection built from a description it does not understand.</summary>
	public class NotMyConnectionDataException : ConnectionException
	{
		public NotMyConnectionDataException(string message) : base(message)
		{
		}
	}
}
