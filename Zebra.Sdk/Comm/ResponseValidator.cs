namespace Zebra.Sdk.Comm
{
	/// <summary>Tells SendAndWaitForValidResponse when the bytes read so far are a whole answer.</summary>
	public interface ResponseValidator
	{
		bool IsResponseComplete(byte[] data);
	}
}
