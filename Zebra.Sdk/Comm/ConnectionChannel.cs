namespace Zebra.Sdk.Comm
{
	/// <summary>The Bluetooth channels a printer offers.</summary>
	public enum ConnectionChannel
	{
		MULTI_CHANNEL_PRINTER,
		SINGLE_CHANNEL_STATUS
	}
}
