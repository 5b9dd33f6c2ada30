/*
 * Joins the status-channel role with copying writes to log streams.
 */
namespace Zebra.Sdk.Comm
{
	public interface StatusConnectionWithWriteLogging : StatusConnection, ConnectionWithWriteLogging
	{
	}
}
