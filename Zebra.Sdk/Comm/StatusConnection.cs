namespace Zebra.Sdk.Comm
{
	/// <summary>A connection to the printer's status channel.</summary>
	public interface StatusConnection : Connection
	{
	}
}
