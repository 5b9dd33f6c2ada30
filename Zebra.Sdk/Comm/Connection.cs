/*
 * Declares what a printer link offers. It can open and close, write bytes or a whole stream, and
 * read what arrived. It also runs send-then-read exchanges that stop on a terminator string or a
 * ResponseValidator. The two timeout properties, in milliseconds, bound how long reads wait for
 * the first byte and for each later chunk. GetConnectionReestablisher hands out the helper that
 * waits for a printer to return.
 */
namespace Zebra.Sdk.Comm
{
	using System.IO;

	/// <summary>A link to a printer: open it, write to it, read its answers, close it.</summary>
	public interface Connection
	{
		void Open();
		void Close();
		void Write(byte[] data);
		void Write(byte[] data, int offset, int length);
		void Write(BinaryReader dataSource);
		byte[] Read();
		int ReadChar();
		void Read(BinaryWriter destinationStream);
		bool Connected { get; }
		int BytesAvailable();
		string SimpleConnectionName { get; }
		void WaitForData(int maxTimeout);
		int MaxTimeoutForRead { get; set; }
		int TimeToWaitForMoreData { get; set; }
		byte[] SendAndWaitForResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, string terminator);
		void SendAndWaitForResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, string terminator);
		byte[] SendAndWaitForValidResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator);
		void SendAndWaitForValidResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator);
		/// <summary>
		/// thresholdTime is in milliseconds; the reestablisher gives up once that much time has
		/// passed.
		/// </summary>
		ConnectionReestablisher GetConnectionReestablisher(long thresholdTime);
	}
}
