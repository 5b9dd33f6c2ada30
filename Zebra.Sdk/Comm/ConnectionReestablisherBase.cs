namespace Zebra.Sdk.Comm
{
	using System;
	using System.Text;
	using Zebra.Sdk.Printer;
	using Zebra.Sdk.Util.Internal;

	/// <summary>Shared waiting of the reestablishers: ask the printer over SGD until it answers or time runs out.</summary>
	internal abstract class ConnectionReestablisherBase : ConnectionReestablisher
	{
		private const int RETRY_INTERVAL = 500;
		private static readonly byte[] GETVAR_FIRMWARE = Encoding.UTF8.GetBytes("! U1 getvar \"appl.name\"\r\n");

		protected Connection zebraPrinterConnection;
		protected long thresholdTime;
		protected long startTime;

		protected ConnectionReestablisherBase(Connection c, long thresholdTime)
		{
			zebraPrinterConnection = c;
			this.thresholdTime = thresholdTime;
			startTime = Math.Abs(Environment.TickCount);
		}

		public abstract void ReestablishConnection(PrinterReconnectionHandler handler);

		/// <summary>
		/// Opens c and asks for the firmware version until the printer answers; returns that version, left open.
		/// Throws ConnectionException (c closed) once thresholdTime ms have passed since startTime.
		/// </summary>
		protected string WaitForPrinterToComeOnlineViaSgdAndGetFwVer(Connection c)
		{
			while (true)
			{
				try
				{
					c.Open();
					var reply = c.SendAndWaitForResponse(GETVAR_FIRMWARE, c.MaxTimeoutForRead, c.TimeToWaitForMoreData, null);
					var firmware = StringUtilities.StripQuotes(Encoding.UTF8.GetString(reply));
					if (firmware.Length > 0)
					{
						return firmware;
					}
				}
				catch (ConnectionException)
				{
					// The link broke: open it afresh on the next try.
					try
					{
						c.Close();
					}
					catch (ConnectionException)
					{
					}
				}
				try
				{
					TimeoutCheck();
				}
				catch (ConnectionException)
				{
					c.Close();
					throw;
				}
				Sleeper.Sleep(RETRY_INTERVAL);
			}
		}

		protected void TimeoutCheck()
		{
			if (Math.Abs(Environment.TickCount) - startTime > thresholdTime)
			{
				throw new ConnectionException("The printer did not come back online within " + thresholdTime + " ms");
			}
		}
	}
}
