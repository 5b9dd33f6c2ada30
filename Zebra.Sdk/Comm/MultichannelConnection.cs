/*
 * Pairs a printing connection with a status connection behind one Connection. Open and Close
 * handle both channels, and every read, write and exchange goes to raw. settings takes part only
 * in Open, Close, Connected and the log streams. Subclass constructors must set both fields before
 * any call.
 */
namespace Zebra.Sdk.Comm
{
	using System.IO;

	/// <summary>
	/// Two connections to one printer: raw is the printing channel, which carries all reads and writes, and
	/// settings is the status channel.
	/// </summary>
	public abstract class MultichannelConnection : ConnectionWithWriteLogging
	{
		protected Connection raw;
		protected StatusConnection settings;

		protected MultichannelConnection()
		{
		}

		public abstract string SimpleConnectionName { get; }

		/// <summary>
		/// True while either channel is open, not only when both are.
		/// </summary>
		public bool Connected => raw.Connected || settings.Connected;

		/// <summary>
		/// Only raw's timeouts; settings keeps its own values.
		/// </summary>
		public int MaxTimeoutForRead
		{
			get => raw.MaxTimeoutForRead;
			set => raw.MaxTimeoutForRead = value;
		}

		public int TimeToWaitForMoreData
		{
			get => raw.TimeToWaitForMoreData;
			set => raw.TimeToWaitForMoreData = value;
		}

		/// <summary>
		/// raw opens first. If the status channel fails, raw is closed again and the exception
		/// rethrown, unless raw.Close itself throws first.
		/// </summary>
		public virtual void Open()
		{
			OpenPrintingChannel();
			try
			{
				OpenStatusChannel();
			}
			catch (ConnectionException)
			{
				raw.Close();
				throw;
			}
		}

		/// <summary>
		/// raw is closed even when settings.Close throws. Closing a closed ConnectionA does
		/// nothing, so Close also works after a partial Open.
		/// </summary>
		public virtual void Close()
		{
			try
			{
				settings.Close();
			}
			finally
			{
				raw.Close();
			}
		}

		protected void OpenPrintingChannel()
		{
			raw.Open();
		}

		protected void OpenStatusChannel()
		{
			settings.Open();
		}

		/// <summary>
		/// Both channels must implement ConnectionWithWriteLogging, or the cast throws
		/// InvalidCastException. Since all writes go to raw, the status channel's log only sees
		/// writes made on it directly.
		/// </summary>
		public void AddWriteLogStream(BinaryWriter logStream)
		{
			((ConnectionWithWriteLogging)raw).AddWriteLogStream(logStream);
			((ConnectionWithWriteLogging)settings).AddWriteLogStream(logStream);
		}

		public void Write(byte[] data) => raw.Write(data);

		public void Write(byte[] data, int offset, int length) => raw.Write(data, offset, length);

		public void Write(BinaryReader dataSource) => raw.Write(dataSource);

		public byte[] Read() => raw.Read();

		public int ReadChar() => raw.ReadChar();

		public void Read(BinaryWriter destinationStream) => raw.Read(destinationStream);

		public int BytesAvailable() => raw.BytesAvailable();

		public void WaitForData(int maxTimeout) => raw.WaitForData(maxTimeout);

		public byte[] SendAndWaitForResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, string terminator)
			=> raw.SendAndWaitForResponse(dataToSend, initialResponseTimeout, responseCompletionTimeout, terminator);

		public void SendAndWaitForResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, string terminator)
			=> raw.SendAndWaitForResponse(destinationStream, sourceStream, initialResponseTimeout, responseCompletionTimeout, terminator);

		public byte[] SendAndWaitForValidResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator)
			=> raw.SendAndWaitForValidResponse(dataToSend, initialResponseTimeout, responseCompletionTimeout, validator);

		public void SendAndWaitForValidResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator)
			=> raw.SendAndWaitForValidResponse(destinationStream, sourceStream, initialResponseTimeout, responseCompletionTimeout, validator);

		/// <summary>
		/// ConnectionA returns null here unless a subclass overrides it.
		/// </summary>
		public ConnectionReestablisher GetConnectionReestablisher(long thresholdTime) => raw.GetConnectionReestablisher(thresholdTime);
	}
}
