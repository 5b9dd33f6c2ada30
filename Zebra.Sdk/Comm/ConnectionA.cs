/*
 * Implements the printer link over a socket that a subclass-supplied ZebraConnector opens. Writes
 * are split into chunks and copied to log streams. Every read is done by polling: WaitForBytes
 * checks BytesAvailable every 10 ms, and ReadResponse gathers bytes until a quiet gap, a byte
 * limit or a completion test stops it. Open must succeed first, because reads and writes on a
 * closed connection throw ConnectionException through CheckOpen. Platform exceptions leave as
 * ConnectionException, with the original as the inner exception.
 */
namespace Zebra.Sdk.Comm
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using Zebra.Sdk.Comm.Internal;
	using Zebra.Sdk.Util.Internal;

	/// <summary>
	/// Base of the connections: Open gets a socket from the connector and takes its streams; reads wait up to
	/// maxTimeoutForRead for the first byte and timeToWaitForMoreData for each further chunk.
	/// </summary>
	public abstract class ConnectionA : ConnectionWithWriteLogging
	{
		/// <summary>
		/// Both defaults are milliseconds: the first bounds the wait for a reply's first byte, the
		/// second each quiet gap after it.
		/// </summary>
		public const int DEFAULT_MAX_TIMEOUT_FOR_READ = 5000;
		public const int DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA = 500;

		/// <summary>
		/// Set by subclass constructors; TcpConnection and TcpStatusConnection each give it a
		/// TcpZebraConnectorImpl.
		/// </summary>
		protected ZebraConnector zebraConnector;
		protected ZebraSocket commLink;
		protected BinaryReader inputStream;
		protected BinaryWriter outputStream;
		protected int maxTimeoutForRead = DEFAULT_MAX_TIMEOUT_FOR_READ;
		protected int timeToWaitForMoreData = DEFAULT_TIME_TO_WAIT_FOR_MORE_DATA;
		/// <summary>
		/// Set only after the socket and both streams were obtained, and cleared before the socket
		/// is closed, so a failed Open or Close leaves it false.
		/// </summary>
		private bool isConnected;
		/// <summary>
		/// Each logged chunk goes to every stream here; nothing removes them, and a stream added
		/// twice gets each chunk twice.
		/// </summary>
		private readonly List<BinaryWriter> writeLogStreams = new List<BinaryWriter>();

		protected ConnectionA()
		{
		}

		public bool Connected => isConnected;

		public abstract string SimpleConnectionName { get; }

		public virtual string Manufacturer => "";

		/// <summary>
		/// Write sends pieces of this many bytes, flushing each: 2500 bytes go out as 1024, 1024
		/// and 452.
		/// </summary>
		public int MaxDataToWrite { get; protected set; } = 1024;

		public int MaxTimeoutForRead
		{
			get => maxTimeoutForRead;
			set => maxTimeoutForRead = value;
		}

		public int TimeToWaitForMoreData
		{
			get => timeToWaitForMoreData;
			set => timeToWaitForMoreData = value;
		}

		public virtual void Open()
		{
			if (isConnected)
			{
				return;
			}
			try
			{
				commLink = zebraConnector.Open();
				inputStream = commLink.GetInputStream();
				outputStream = commLink.GetOutputStream();
			}
			catch (Exception e) when (e is not ConnectionException)
			{
				// Platform failures (a bad address, a refused socket) reach the caller as ConnectionException.
				throw new ConnectionException("Could not open connection: " + e.Message, e);
			}
			isConnected = true;
		}

		/// <summary>
		/// The fields are cleared even when the socket's Close throws, so a later Open builds a new
		/// socket.
		/// </summary>
		public virtual void Close()
		{
			if (!isConnected)
			{
				return;
			}
			isConnected = false;
			try
			{
				commLink.Close();
			}
			catch (Exception e) when (e is not ConnectionException)
			{
				throw new ConnectionException("Could not close connection: " + e.Message, e);
			}
			finally
			{
				commLink = null;
				inputStream = null;
				outputStream = null;
			}
		}

		/// <summary>
		/// Returns null unless a subclass overrides it; callers must handle null.
		/// </summary>
		public virtual ConnectionReestablisher GetConnectionReestablisher(long thresholdTime)
		{
			// No reestablisher for this kind of connection.
			return null;
		}

		public void AddWriteLogStream(BinaryWriter logStream)
		{
			writeLogStreams.Add(logStream);
		}

		public void Write(byte[] data)
		{
			Write(data, 0, data.Length);
		}

		/// <summary>
		/// A zero length writes nothing but still throws on a closed connection. Each piece is
		/// logged only after it is flushed, so when a write fails partway, the earlier pieces have
		/// reached both the output stream and the logs.
		/// </summary>
		public virtual void Write(byte[] data, int offset, int length)
		{
			CheckOpen();
			try
			{
				for (int end = offset + length; offset < end; offset += MaxDataToWrite)
				{
					int count = Math.Min(MaxDataToWrite, end - offset);
					outputStream.Write(data, offset, count);
					outputStream.Flush();
					foreach (var log in writeLogStreams)
					{
						log.Write(data, offset, count);
					}
				}
			}
			catch (Exception e) when (e is not ConnectionException)
			{
				throw new ConnectionException("Error writing to connection: " + e.Message, e);
			}
		}

		/// <summary>
		/// Reads the source into memory from its current position to its end before sending
		/// anything.
		/// </summary>
		public void Write(BinaryReader dataSource)
		{
			Write(ReadAll(dataSource));
		}

		/// <summary>
		/// NetworkInputStream overrides Length to return Socket.Available, so this reports the
		/// bytes waiting without blocking.
		/// </summary>
		public virtual int BytesAvailable()
		{
			CheckOpen();
			try
			{
				// The platform input streams report the bytes ready now as their Length.
				return (int)inputStream.BaseStream.Length;
			}
			catch (Exception e)
			{
				throw new ConnectionException("Error reading from connection: " + e.Message, e);
			}
		}

		public void WaitForData(int maxTimeout)
		{
			WaitForBytes(maxTimeout);
		}

		/// <summary>
		/// No byte cap applies here. An empty array means nothing arrived within MaxTimeoutForRead.
		/// </summary>
		public byte[] Read()
		{
			return ReadResponse(maxTimeoutForRead, timeToWaitForMoreData, int.MaxValue, null);
		}

		public virtual byte[] Read(int maxBytesToRead)
		{
			return ReadResponse(maxTimeoutForRead, timeToWaitForMoreData, maxBytesToRead, null);
		}

		public void Read(BinaryWriter destinationStream)
		{
			destinationStream.Write(Read());
			destinationStream.Flush();
		}

		/// <summary>
		/// Returns -1 when no byte arrives within MaxTimeoutForRead; otherwise it returns the next
		/// byte, 0 to 255.
		/// </summary>
		public virtual int ReadChar()
		{
			if (!WaitForBytes(maxTimeoutForRead))
			{
				return -1;
			}
			try
			{
				return inputStream.BaseStream.ReadByte();
			}
			catch (Exception e)
			{
				throw new ConnectionException("Error reading from connection: " + e.Message, e);
			}
		}

		/// <summary>
		/// With a null or empty terminator, only the timeouts end the read. The test decodes the
		/// whole reply so far each time, so a terminator split across two chunks is still found.
		/// </summary>
		public byte[] SendAndWaitForResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, string terminator)
		{
			Write(dataToSend);
			Func<byte[], bool> complete = null;
			if (!string.IsNullOrEmpty(terminator))
			{
				complete = data => Encoding.UTF8.GetString(data).Contains(terminator);
			}
			return ReadResponse(initialResponseTimeout, responseCompletionTimeout, int.MaxValue, complete);
		}

		public void SendAndWaitForResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, string terminator)
		{
			destinationStream.Write(SendAndWaitForResponse(ReadAll(sourceStream), initialResponseTimeout, responseCompletionTimeout, terminator));
			destinationStream.Flush();
		}

		public byte[] SendAndWaitForValidResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator)
		{
			Write(dataToSend);
			// The validator also sees all bytes received so far, not just the latest chunk.
			return ReadResponse(initialResponseTimeout, responseCompletionTimeout, int.MaxValue, validator.IsResponseComplete);
		}

		public void SendAndWaitForValidResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator)
		{
			destinationStream.Write(SendAndWaitForValidResponse(ReadAll(sourceStream), initialResponseTimeout, responseCompletionTimeout, validator));
			destinationStream.Flush();
		}

		/// <summary>
		/// Waits up to firstTimeout for the first byte, then keeps reading while more arrives within moreTimeout,
		/// until maxBytes are read or complete says the answer is whole.
		/// </summary>
		private byte[] ReadResponse(int firstTimeout, int moreTimeout, int maxBytes, Func<byte[], bool> complete)
		{
			// Example with maxBytes 100: after 60 bytes, 80 ready bytes give a 40-byte buffer, and
			// the loop stops at 100. A printer that keeps sending within moreTimeout extends the
			// read until maxBytes or complete stops it.
			var received = new MemoryStream();
			if (!WaitForBytes(firstTimeout))
			{
				return received.ToArray();
			}
			try
			{
				while (received.Length < maxBytes)
				{
					int available = BytesAvailable();
					if (available <= 0)
					{
						if (WaitForBytes(moreTimeout))
						{
							continue;
						}
						break;
					}
					var buffer = new byte[Math.Min(available, maxBytes - received.Length)];
					// A read of zero bytes, as at end of stream, ends the reply with what was
					// gathered.
					int read = inputStream.BaseStream.Read(buffer, 0, buffer.Length);
					if (read <= 0)
					{
						break;
					}
					received.Write(buffer, 0, read);
					if (complete != null && complete(received.ToArray()))
					{
						break;
					}
				}
			}
			catch (Exception e) when (e is not ConnectionException)
			{
				throw new ConnectionException("Error reading from connection: " + e.Message, e);
			}
			return received.ToArray();
		}

		/// <summary>
		/// Returns true at once if bytes are already waiting, even with timeout 0. Because it
		/// sleeps 10 ms between checks, a wait may run past timeout by up to one sleep.
		/// </summary>
		private bool WaitForBytes(int timeout)
		{
			CheckOpen();
			var watch = Stopwatch.StartNew();
			while (BytesAvailable() <= 0)
			{
				if (watch.ElapsedMilliseconds >= timeout)
				{
					return false;
				}
				Sleeper.Sleep(10);
			}
			return true;
		}

		private void CheckOpen()
		{
			if (!isConnected)
			{
				throw new ConnectionException("The connection is not open");
			}
		}

		/// <summary>
		/// The source is neither rewound nor closed.
		/// </summary>
		private static byte[] ReadAll(BinaryReader source)
		{
			var all = new MemoryStream();
			source.BaseStream.CopyTo(all);
			return all.ToArray();
		}
	}
}
