namespace Zebra.Sdk.Comm
{
	/// <summary>Base of the connections to a printer's status channel.</summary>
	public abstract class ConnectionStatusA : ConnectionA, StatusConnectionWithWriteLogging
	{
		protected ConnectionStatusA()
		{
		}
	}
}
