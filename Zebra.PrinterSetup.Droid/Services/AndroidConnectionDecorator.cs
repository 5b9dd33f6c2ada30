/*
 * Wraps a Zebra SDK connection that also logs writes, forwards reads, writes and settings to it,
 * and manages open and close timing itself. For Bluetooth and Bluetooth LE links, Close only marks
 * the connection closed and starts a background thread that closes the real link after a delay. If
 * Open is called again before that delay ends, the thread skips its close and the link is reused.
 * Open first waits for any underlying close that is still running and for a prior logical Close.
 * The flags NeedToCloseLater, MyConnIsOpen and InTheProcessOfClosingUnderlyingConnection are
 * shared by caller threads and the closer thread without locking, and most forwarded members
 * dereference MyConnection directly, so SetNewConnection must supply a connection first.
 */
namespace Zebra.PrinterSetup.Droid.Services;
using Splat;
using Zebra.PrinterSetup.Extensions;
using Zebra.PrinterSetup.Interfaces;
using Zebra.PrinterSetup.Values;
using Zebra.Sdk.Comm;

public class AndroidConnectionDecorator : IConnectionDecorator, ConnectionWithWriteLogging, IEnableLogger
{
    /// <summary>
    /// The wrapped connection, which stays null until SetNewConnection receives a non-null
    /// ConnectionWithWriteLogging.
    /// </summary>
    private ConnectionWithWriteLogging? MyConnection { get; set; }
    /// <summary>
    /// Secondary status channel: when it is non-null, Open opens it after the main link and
    /// CloseUnderlyingConnection closes it before the main link.
    /// </summary>
    private StatusConnectionWithWriteLogging? MyStatusConnection { get; set; }
    /// <summary>
    /// Set by a Bluetooth Close to request a deferred close; Open, CloseImmediately and
    /// CloseUnderlyingConnection clear it, which makes a waiting closer thread skip its close.
    /// </summary>
    private bool NeedToCloseLater { get; set; }
    /// <summary>
    /// Logical open state: Connected reports it for Bluetooth, and WaitUntilReadyToOpen blocks
    /// while it is true.
    /// </summary>
    private bool MyConnIsOpen { get; set; }
    /// <summary>
    /// True while CloseUnderlyingConnection runs; a Bluetooth Open polls on it so it never opens
    /// during a close.
    /// </summary>
    private bool InTheProcessOfClosingUnderlyingConnection { get; set; }
    /// <summary>
    /// Environment.TickCount of the latest Bluetooth Close; the closer thread waits until TickCount
    /// passes this value plus BT_CLOSE_DELAY_TIME.
    /// </summary>
    private long PseudoCloseTime { get; set; } = -1;
    /// <summary>
    /// Thread running CloseBluetoothExecution; while it is non-null, Close does not start a second
    /// one.
    /// </summary>
    private Thread? CloserThread { get; set; }

    private const int WAIT_TO_OPEN_SLEEP_INTERVAL = 500;
    private const int WAIT_TO_OPEN_STATUS_CHANNEL_INTERVAL = 1500;
    private const int WAIT_TO_CLOSE_SLEEP_INTERVAL = 2000;

    /// <summary>
    /// Milliseconds the closer thread waits after the latest Close before closing the real link,
    /// for both Bluetooth and Bluetooth LE.
    /// </summary>
    private const int BT_CLOSE_DELAY_TIME = 12000;
    private const int BTLE_CLOSE_DELAY_TIME = 15000;
    private const int BLUETOOTH_CONNECTION_ATTEMPTS = 1;
    private const int BLUETOOTH_LE_CONNECTION_ATTEMPTS = 2;

    #region IConnectionDecorator
    /// <summary>
    /// In diagnostic mode the decorator itself is returned, so traffic keeps its logging and
    /// deferred close; otherwise a connected Bluetooth status channel is preferred over the raw
    /// connection, which is null before SetNewConnection.
    /// </summary>
    public Connection GetSettingsConnection(
        bool isDiagnosticModeEnabled = false)
    {
        if (isDiagnosticModeEnabled)
        {
            return this;
        }
        else if (IsBluetoothConnection() && (MyStatusConnection?.Connected ?? false))
        {
            return MyStatusConnection;
        }
        else
        {
            return MyConnection;
        }
    }

    public bool HasSecondaryChannel()
    {
        return MyConnection is StatusConnection || MyConnection is MultichannelConnection;
    }

    public bool HasConnection()
    {
        return MyConnection != null;
    }
    #endregion


    public AndroidConnectionDecorator()
    {

    }

    /// <summary>
    /// Before the swap, a pending Bluetooth deferred close is run at once, so the old link is
    /// closed here rather than left to the closer thread.
    /// </summary>
    public void SetNewConnection(Connection c)
    {
        DebugWrite("Setting new connection");
        if (IsBluetoothConnection())
        {
            if (CloserThread != null)
            {
                CloseImmediately();
            }
        }

        // A null argument leaves the current connection in place.
        if (c == null)
        {
            return;
        }

        if (c is ConnectionWithWriteLogging logging)
        {
            MyConnection = logging;
            if (MyConnection is BluetoothConnection)
            {
                MyStatusConnection = null;
            }
            else
            {
                MyStatusConnection = null;
            }
        }
        else
        {
            // A connection without write logging is rejected: its stack trace is logged and the
            // exception propagates to the caller.
            try
            {
                throw new Exception("Require a ConnectionWithWriteLogging");
            }
            catch (System.Exception e)
            {
                DebugWrite(e.StackTrace);
                throw e;
            }
        }
    }

    public void Open()
    {
        DebugWrite("Opening decorated connection");
        // Blocks, with no timeout, until an earlier close has finished.
        WaitUntilReadyToOpen();

        if (IsBluetoothConnection())
        {
            // Clearing this before opening makes any running closer thread skip its close.
            NeedToCloseLater = false;
            MyConnIsOpen = true;

            //Statuswatch
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            MyConnection?.Open();

            stopWatch.Stop();
            this.Log().Debug($"[performance] AndroidConnectionDecorator Open time : {stopWatch.Elapsed.ToSecondsDisplay()}");

            if (MyStatusConnection != null)
            {
                // Waits 1.5 s after the main link opens before opening the status channel; if that
                // open fails, the failure is only logged, so the main connection stays usable.
                this.SleepWithCatch(WAIT_TO_OPEN_STATUS_CHANNEL_INTERVAL);
                try
                {
                    MyStatusConnection.Open();
                }
                catch (Zebra.Sdk.Comm.ConnectionException ce)
                {
                    DebugWrite("Status channel not available");
                }
            }
        }
        else
        {
            MyConnIsOpen = true;
            DebugWrite("Open myconnection non-bt");
            MyConnection?.Open();
        }
    }

    /// <summary>
    /// Closes the status channel and then the main link, and logs and swallows any exception. If a
    /// Close throws, MyConnIsOpen stays true, while the finally block always clears the in-progress
    /// flag so that waiting opens can continue.
    /// </summary>
    public void CloseUnderlyingConnection()
    {
        //Statuswatch
        System.Diagnostics.Stopwatch stopWatch;
        try
        {
            DebugWrite("starting closeUnderlyingConnection");
            InTheProcessOfClosingUnderlyingConnection = true;
            NeedToCloseLater = false;

            stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            if (MyStatusConnection != null)
            {
                MyStatusConnection.Close();
            }

            if (MyConnection != null)
            {
                MyConnection.Close();
            }

            // This buffer runs while the in-progress flag is still set, so a Bluetooth Open
            // waiting on it waits out the buffer too.
            this.SleepWithCatch(Durations.SmallUploadCloseBuffer);

            stopWatch.Stop();
            this.Log().Debug($"[performance] AndroidConnectionDecorator CloseUnderlyingConnection time : {stopWatch.Elapsed.ToSecondsDisplay()}");

            MyConnIsOpen = false;
        }
        catch (Exception e)
        {
            DebugWrite(e.Message);
        }
        finally
        {
            InTheProcessOfClosingUnderlyingConnection = false;
            DebugWrite("finishing closeUnderlyingConnection");
        }
    }

    /// <summary>
    /// Polls every 500 ms with no timeout. For Bluetooth it first waits for a running underlying
    /// close; then, for any type, it waits until MyConnIsOpen is false, so a second Open without a
    /// Close in between does not return.
    /// </summary>
    private void WaitUntilReadyToOpen()
    {
        if (IsBluetoothConnection())
        {
            while (InTheProcessOfClosingUnderlyingConnection)
            {
                DebugWrite("Waiting to open connection for previous closing to complete");
                this.SleepWithCatch(WAIT_TO_OPEN_SLEEP_INTERVAL);
            }
        }
        while (MyConnIsOpen)
        {
            DebugWrite("Waiting for someone else to close the connection");
            this.SleepWithCatch(WAIT_TO_OPEN_SLEEP_INTERVAL);
        }
    }

    /// <summary>
    /// Cancels a pending deferred close and closes the real link now, with
    /// SoftOpenCloseBufferDuration pauses before and after. Because CloserThread is cleared, the
    /// next Close starts a fresh thread, and the old thread sees NeedToCloseLater false and skips
    /// its close.
    /// </summary>
    public void CloseImmediately()
    {
        DebugWrite("CloseImmediately - Closing prev connection");
        try
        {
            this.SleepWithCatch(Durations.SoftOpenCloseBufferDuration);
            // Waits under the same conditions as Open, so it blocks while the connection is
            // logically open.
            WaitUntilReadyToOpen();

            DebugWrite("CloseImmediately - cancelling the deferred close");
            NeedToCloseLater = false;
            CloserThread = null;

            CloseUnderlyingConnection();
            this.SleepWithCatch(Durations.SoftOpenCloseBufferDuration);
        }
        catch (Exception e)
        {
            this.Log().Debug(e.Message);
        }
    }

    /// <summary>
    /// For Bluetooth, only the time and flags are recorded here and the closer thread does the real
    /// close. Each Close resets PseudoCloseTime, so repeated closes push the close later: a Close
    /// at tick 100000 means no close before tick 112000.
    /// </summary>
    public void Close()
    {
        DebugWrite("Closing decorated connection");
        if (IsBluetoothConnection())
        {
            PseudoCloseTime = Environment.TickCount;
            NeedToCloseLater = true;
            MyConnIsOpen = false;
            if (CloserThread == null)
            {
                DebugWrite("Starting new closer thread");
                CloserThread = new Thread(new ThreadStart(CloseBluetoothExecution));
                // A background thread, so a pending deferred close does not keep the process
                // alive.
                CloserThread.IsBackground = true;
                CloserThread.Start();
            }
            else
            {
                DebugWrite("Closer thread wasn't null");
            }
        }
        else
        {
            MyConnIsOpen = false;
            DebugWrite("Closing myconnection non-bt");
            MyConnection?.Close();
        }
    }

    private void CloseBluetoothExecution()
    {
        DebugWrite("CloseBluetoothExecution");

        // We don't want to close the bluetooth one immediately.
        //  Consider this situation:  1) Print data to bt printer 2) Status request with zero delay may error out
        //  because the print data is still buffered on the bt connection and hasn't been transmitted to the printer.

        //Statuswatch
        System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
        stopWatch.Start();

        // Checks every 2000 ms. With a Close at tick 0, the checks at 0, 2000 and so on up to
        // 10000 pass; the thread then sleeps until about 12000, the condition fails and the loop
        // exits, so the close lands roughly 12 s after the Close.
        while (NeedToCloseLater
            && Environment.TickCount < (PseudoCloseTime + BT_CLOSE_DELAY_TIME))
        {
            DebugWrite("while NeedToCloseLater");
            this.SleepWithCatch(WAIT_TO_CLOSE_SLEEP_INTERVAL);

            this.Log().Debug($"[performance] stopWatch time : {stopWatch.Elapsed}");
        }

        stopWatch.Stop();

        this.Log().Debug($"[performance] stopWatch time : {stopWatch.Elapsed}");

        // This check needs to happen so that we don't close the underlying connection if the connection was actually opened before the timeout came.
        if (NeedToCloseLater)
        {
            DebugWrite("decoratedConnection calling closeUnderlyingConnection");
            CloseUnderlyingConnection();
        }
        else
        {
            DebugWrite("decoratedConnection SKIPPING closeUnderlyingConnection -- already closed");
        }

        DebugWrite("Leaving closer thread");
        // Cleared on exit so that the next Close can start a new thread.
        CloserThread = null;
    }

    /// <summary>
    /// Attaches the log stream to the status channel too, when one exists, so writes on both
    /// channels are logged.
    /// </summary>
    public void AddWriteLogStream(System.IO.BinaryWriter logStream)
    {
        this.MyConnection.AddWriteLogStream(logStream);
        this.MyStatusConnection?.AddWriteLogStream(logStream);
    }

    /// <summary>
    /// False when no connection is set, since the is checks fail on null.
    /// </summary>
    public bool IsBluetoothConnection()
    {
        return (MyConnection is BluetoothConnection) || (MyConnection is BluetoothLeConnection);
    }

    /// <summary>
    /// This member and the remaining ones forward directly to the wrapped connection, without the
    /// decorator's open and close bookkeeping.
    /// </summary>
    public void Write(byte[] data)
    {
        MyConnection.Write(data);
    }

    public void Write(byte[] data, int offset, int length)
    {
        MyConnection.Write(data, offset, length);
    }

    public void Write(BinaryReader dataSource)
    {
        MyConnection.Write(dataSource);
    }


    public byte[] Read()
    {
        return MyConnection.Read();
    }

    public int ReadChar()
    {
        return MyConnection.ReadChar();
    }

    public void Read(BinaryWriter destinationStream)
    {
        MyConnection.Read(destinationStream);
    }

    public bool Connected
    {
        get
        {
            // If we've already closed the underlying connection, then we're not connected.
            if (IsBluetoothConnection())
            {
                // Reports the logical state, so a link that is still physically open but waiting
                // for its deferred close reads as disconnected.
                return MyConnIsOpen;
            }
            else // ethernet
            {
                return MyConnection.Connected;
            }
        }
    }

    public int BytesAvailable()
    {
        return MyConnection.BytesAvailable();
    }

    public string SimpleConnectionName
    {
        get
        {
            return MyConnection.SimpleConnectionName;
        }
    }

    public void WaitForData(int maxTimeout)
    {
        MyConnection.WaitForData(maxTimeout);
    }

    public int MaxTimeoutForRead
    {
        get
        {
            return MyConnection.MaxTimeoutForRead;
        }
        set
        {
            MyConnection.MaxTimeoutForRead = value;
        }
    }

    public int TimeToWaitForMoreData
    {
        get
        {
            return MyConnection.TimeToWaitForMoreData;
        }
        set
        {
            MyConnection.TimeToWaitForMoreData = value;
        }
    }

    public byte[] SendAndWaitForResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, string terminator)
    {
        return MyConnection.SendAndWaitForResponse(dataToSend, initialResponseTimeout, responseCompletionTimeout, terminator);
    }

    public void SendAndWaitForResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, string terminator)
    {
        MyConnection.SendAndWaitForResponse(destinationStream, sourceStream, initialResponseTimeout, responseCompletionTimeout, terminator);
    }

    public byte[] SendAndWaitForValidResponse(byte[] dataToSend, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator)
    {
        return MyConnection.SendAndWaitForValidResponse(dataToSend, initialResponseTimeout, responseCompletionTimeout, validator);
    }

    public void SendAndWaitForValidResponse(BinaryWriter destinationStream, BinaryReader sourceStream, int initialResponseTimeout, int responseCompletionTimeout, ResponseValidator validator)
    {
        MyConnection.SendAndWaitForValidResponse(destinationStream, sourceStream, initialResponseTimeout, responseCompletionTimeout, validator);
    }


    public ConnectionReestablisher GetConnectionReestablisher(long thresholdTime)
    {
        return MyConnection.GetConnectionReestablisher(thresholdTime);
    }

    private void DebugWrite(string message)
    {
        // Appends the wrapped connection's hash code so logs can tell successive connections
        // apart.
        this.Log().Debug($"{message} {MyConnection?.GetHashCode()}");
    }

    /// <summary>
    /// Swallows any exception Thread.Sleep throws, such as ThreadInterruptedException, so delays
    /// never abort the caller's flow.
    /// </summary>
    private void SleepWithCatch(int milliseconds)
    {
        try
        {
            Thread.Sleep(milliseconds);
        }
        catch
        {
        }
    }

    private void SleepWithCatch(TimeSpan timeSpan)
    {
        try
        {
            Thread.Sleep(timeSpan);
        }
        catch
        {
        }
    }
}
