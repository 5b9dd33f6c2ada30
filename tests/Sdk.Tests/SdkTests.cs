/*
 * Exercises the SDK's connections, discoverers and reestablishers against a PrinterDevice reached
 * through the Phone's Bluetooth, LE and USB and through loopback TCP. The constructor gives each
 * test a printer with a random serial, registers it under Mac and points network discovery at
 * loopback; Dispose removes it, since Phone is shared and tests run one at a time. Most tests send
 * GetSerial and expect the serial in double quotes, which shows the bytes made the round trip to
 * this test's printer.
 */
using System.Text;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.Scene;
using Stubs.Printer;
using Xunit;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Comm.Internal;
using Zebra.Sdk.Printer;
using Zebra.Sdk.Printer.Discovery;
using BtleConnection = Zebra.Sdk.Comm.Btle.BluetoothLeConnection;
using BtleConnector = Zebra.Sdk.Comm.Internal.Btle.BluetoothLeZebraConnectorImpl;
using BtleSocket = Zebra.Sdk.Comm.Internal.Btle.ZebraBluetoothLeSocket;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sdk.Tests;

/// <summary>The SDK against the printer stand-in, reached over the phone stand-in's Bluetooth, LE, USB and loopback.</summary>
public sealed class SdkTests : IDisposable
{
    const string Mac = "00:11:22:33:44:55";
    const string UsbName = "/dev/bus/usb/001/002";
    /// <summary>
    /// Asks for device.unique_id; the printer answers with the value in double quotes, as in
    /// Quoted.
    /// </summary>
    static readonly byte[] GetSerial = Encoding.UTF8.GetBytes("! U1 getvar \"device.unique_id\"\r\n");

    readonly PrinterDevice printer = new();
    /// <summary>
    /// Random per test, so an answer from another test's printer cannot match.
    /// </summary>
    readonly string serial = "SN" + Random.Shared.Next(100000, 999999);
    readonly Context context = Application.Context;

    public SdkTests()
    {
        printer.Settings["device.unique_id"] = serial;
        Phone.Bluetooth.Add(Mac, "Label printer", printer.PrintingPort, printer.StatusPort);
        // Discovery goes to loopback on the printer's own discovery port.
        NetworkDiscoverer.DiscoveryAddress = "127.0.0.1";
        NetworkDiscoverer.DiscoveryPort = printer.DiscoveryPort;
    }

    public void Dispose()
    {
        // Undoes what the constructor and PlugUsbPrinter added to Phone.
        Phone.Usb.Unplug(UsbName);
        Phone.Bluetooth.Remove(Mac);
        printer.Dispose();
    }

    /// <summary>Opens c, asks for the serial number and closes; the answer as the printer sent it.</summary>
    static string AskSerial(Connection c)
    {
        c.Open();
        try
        {
            // The two numbers are timeouts in milliseconds, with no terminator; the finally closes
            // the connection even when the call throws.
            return Encoding.UTF8.GetString(c.SendAndWaitForResponse(GetSerial, 5000, 300, null));
        }
        finally
        {
            c.Close();
        }
    }

    /// <summary>
    /// For serial SN123456 this gives "SN123456", quotes included.
    /// </summary>
    string Quoted => "\"" + serial + "\"";

    UsbDevice PlugUsbPrinter(bool allow = true)
    {
        // The device is tied to the printer's printing port, so USB traffic reaches the same
        // printer.
        var device = Phone.Usb.Plug(UsbName, 0x0120, "MFG:Label maker;CMD:ZPL;MDL:LP4;", printer.PrintingPort);
        if (allow)
        {
            // Requests permission and answers Allow to the dialog that request raises.
            RequestPermission(device);
            Phone.Answer("Allow");
        }
        return device;
    }

    /// <summary>
    /// A mutable broadcast PendingIntent with a test-only action carries the permission result.
    /// </summary>
    void RequestPermission(UsbDevice device) =>
        UsbManager().RequestPermission(device, PendingIntent.GetBroadcast(context, 0, new Intent("test.USB_PERMISSION"), PendingIntentFlags.Mutable));

    /// <summary>
    /// Waits up to 30 s, failing the test rather than hanging.
    /// </summary>
    static void Until(Func<bool> done) => Assert.True(SpinWait.SpinUntil(done, TimeSpan.FromSeconds(30)));

    UsbManager UsbManager() => (UsbManager)context.GetSystemService(Context.UsbService);

    [Fact]
    public void K1_BluetoothConnections_ReadThePrintersSerial()
    {
        // TimeToWaitBeforeClose 0 on the two classes that have it, so Close returns without its
        // delay.
        var connections = new Connection[]
        {
            new BluetoothConnection(Mac) { TimeToWaitBeforeClose = 0 },
            new BluetoothConnectionInsecure(Mac) { TimeToWaitBeforeClose = 0 },
            new BluetoothStatusConnection(Mac),
            new MultichannelBluetoothConnection(Mac),
        };
        foreach (var c in connections)
        {
            Assert.Equal(Quoted, AskSerial(c));
            // AskSerial closes, so each connection must report itself disconnected afterwards.
            Assert.False(c.Connected);
        }
    }

    [Fact]
    public void K1_BadMacAddressOrPrinterOutOfRange_FailsToOpenWithConnectionException()
    {
        // A MAC with five octets fails to open.
        Assert.Throws<ConnectionException>(() => new BluetoothConnection("AC:3F:A4:1B:2C").Open());
        // A well-formed MAC that Phone.Bluetooth does not know also fails.
        Assert.Throws<ConnectionException>(() => new BluetoothInsecureZebraConnectorImpl("AC:3F:A4:1B:2C:5D", ConnectionChannel.MULTI_CHANNEL_PRINTER).Open());
    }

    [Fact]
    public void K2_LeConnections_ReadThePrintersSerial()
    {
        foreach (var c in new Connection[] { new BluetoothLeConnection(Mac, context), new BluetoothLeStatusConnection(Mac, context), new BtleConnection(Mac, context) })
        {
            Assert.Equal(Quoted, AskSerial(c));
        }

        // The same LE socket connected again while its link is up stays connected.
        var socket = (BtleSocket)new BtleConnector(Mac, context).Open();
        // Connecting the already-open socket again must not drop its link.
        socket.Connect();
        socket.Close();

        // The LE printing and status channels open together, each waiting on its own written characteristic.
        var together = new Connection[] { new BluetoothLeConnection(Mac, context), new BluetoothLeStatusConnection(Mac, context) };
        // Both channels open before anything is sent, so each must answer on its own.
        foreach (var c in together) c.Open();
        try
        {
            Assert.All(together, c => Assert.Equal(Quoted, Encoding.UTF8.GetString(c.SendAndWaitForResponse(GetSerial, 5000, 300, null))));
        }
        finally
        {
            foreach (var c in together) c.Close();
        }
    }

    [Fact]
    public void K2_LeConnection_ReadsAnAnswerOfMoreThan4096BytesWhole()
    {
        // 10000 x's plus two quotes make a 10002-byte answer.
        var answer = "\"" + (printer.Settings["test.long"] = new string('x', 10000)) + "\"";
        var c = new BluetoothLeConnection(Mac, context);
        c.Open();
        try
        {
            c.Write(Encoding.UTF8.GetBytes("! U1 getvar \"test.long\"\r\n"));
            // Waits until the channel read streams for Mac buffer the whole answer, so the single
            // Read below must return all of it.
            Until(() => BluetoothLeDeviceCollection.FindConnectionData(Mac).ChannelReadOutputStreamMap.Values.Sum(w => w.BaseStream.Length) == answer.Length);
            Assert.Equal(answer, Encoding.UTF8.GetString(c.Read()));
        }
        finally
        {
            c.Close();
        }
    }

    [Fact]
    public void K2_BtleConnection_ReadsALongAnswerWhole()
    {
        // The answer comes in many notifications, more than 1024 bytes of them ahead of the reads.
        var value = string.Concat(Enumerable.Range(0, 4000).Select(i => i.ToString("D5")));
        // 4000 numbers of five digits make a 20000-character value.
        printer.Settings["test.long"] = value;
        var c = new BtleConnection(Mac, context);
        c.Open();
        try
        {
            // The terminator is the end of 03999 plus the closing quote; earlier 99s are followed
            // by digits, so only the real end matches.
            var answer = c.SendAndWaitForResponse(Encoding.UTF8.GetBytes("! U1 getvar \"test.long\"\r\n"), 5000, 5000, "99\"");
            Assert.Equal("\"" + value + "\"", Encoding.UTF8.GetString(answer));
        }
        finally
        {
            c.Close();
        }
    }

    [Fact]
    public void K3_UsbConnection_ReadsTheSerialAtCreation_AndTalksToThePrinter()
    {
        var connection = new UsbConnection(UsbManager(), PlugUsbPrinter());

        // The serial is read when the connection is built and comes without quotes.
        Assert.Equal(serial, connection.SerialNumber);
        Assert.Equal(Quoted, AskSerial(connection));

        // A read of more bytes than the printer sends returns just the bytes sent.
        connection.Open();
        // Read(64) asks for more than the 10 bytes sent and must return only those.
        connection.Write(GetSerial);
        connection.WaitForData(5000);
        Assert.Equal(Quoted, Encoding.UTF8.GetString(connection.Read(64)));
        connection.Close();
    }

    [Fact]
    public void K3_UsbConnectionMadeBeforeThePermission_TalksToThePrinterOnceAllowed()
    {
        var device = PlugUsbPrinter(allow: false);
        // Built while the device still lacks permission; the permission comes after.
        var connection = new UsbConnection(UsbManager(), device);
        RequestPermission(device);
        Phone.Answer("Allow");

        Assert.Equal(Quoted, AskSerial(connection));
    }

    [Fact]
    public void K4_ConnectionBuilder_BuildsEachDescribedConnection()
    {
        var built = new[]
        {
            ConnectionBuilder.Build("TCP:127.0.0.1:" + printer.PrintingPort),
            ConnectionBuilder.Build("TCP_STATUS:127.0.0.1:" + printer.StatusPort),
            ConnectionBuilder.Build($"TCP_MULTI:127.0.0.1:{printer.PrintingPort}:{printer.StatusPort}"),
            ConnectionBuilder.Build("BT:" + Mac),
            ConnectionBuilder.Build(Mac.Replace(":", "")),
        };
        // TCP, TCP_STATUS and TCP_MULTI give TCP types, BT gives an insecure Bluetooth connection,
        // and twelve bare hex digits give multichannel Bluetooth; the cast of built[3] works
        // because the insecure class is a BluetoothConnection.
        Assert.Equal(new[] { typeof(TcpConnection), typeof(TcpStatusConnection), typeof(MultichannelTcpConnection), typeof(BluetoothConnectionInsecure), typeof(MultichannelBluetoothConnection) },
            built.Select(c => c.GetType()));
        ((BluetoothConnection)built[3]).TimeToWaitBeforeClose = 0;
        foreach (var c in built)
        {
            Assert.Equal(Quoted, AskSerial(c));
        }

        // A BT: description builds an insecure connection, which reaches a printer that takes no pairing.
        Phone.Bluetooth.Add(Mac, "Label printer", printer.PrintingPort, printer.StatusPort, pairs: false);
        // Re-added with pairs: false, the printer refuses pairing, yet the BT: connection still
        // answers.
        var insecure = (BluetoothConnection)ConnectionBuilder.Build("BT:" + Mac);
        insecure.TimeToWaitBeforeClose = 0;
        Assert.Equal(Quoted, AskSerial(insecure));
    }

    [Fact]
    public void K4_DescriptionNoConnectionUnderstands_Fails()
    {
        // A USB description with an extra part is refused.
        Assert.Throws<ConnectionException>(() => ConnectionBuilder.Build("USB:printer:one"));
    }

    sealed class Handler : DiscoveryHandler
    {
        /// <summary>
        /// FoundPrinter locks this list, so calls from other threads do not collide.
        /// </summary>
        public readonly List<DiscoveredPrinter> Found = new();
        /// <summary>
        /// TrySetResult keeps the first outcome, finished or error, and ignores later calls.
        /// </summary>
        public readonly TaskCompletionSource<string> Done = new();
        public void FoundPrinter(DiscoveredPrinter printer) { lock (Found) Found.Add(printer); }
        public void DiscoveryFinished() => Done.TrySetResult("finished");
        public void DiscoveryError(string message) => Done.TrySetResult("error: " + message);
    }

    static List<DiscoveredPrinter> Discover(Action<DiscoveryHandler> start)
    {
        var handler = new Handler();
        start(handler);
        // Ten seconds at most, and anything but finished fails.
        Assert.True(handler.Done.Task.Wait(10000));
        Assert.Equal("finished", handler.Done.Task.Result);
        return handler.Found;
    }

    sealed class Services : ServiceDiscoveryHandler
    {
        public readonly List<ConnectionChannel> Found = new();
        public readonly ManualResetEventSlim Done = new();
        public void FoundService(ConnectionChannel channel) => Found.Add(channel);
        public void DiscoveryFinished() => Done.Set();
    }

    [Fact]
    public void K5_Discoverers_FindTheStandInPrinter()
    {
        var device = PlugUsbPrinter();
        // Exactly one USB printer, at UsbName.
        Assert.Equal(UsbName, Assert.IsType<DiscoveredPrinterUsb>(Discover(h => UsbDiscoverer.FindPrinters(context, h)).Single()).Address);

        Assert.Equal(Mac, Assert.IsType<DiscoveredPrinterBluetooth>(Discover(h => BluetoothDiscoverer.FindPrinters(context, h)).Single()).Address);
        var services = new Services();
        BluetoothDiscoverer.FindServices(context, Mac, services);
        Assert.True(services.Done.Wait(10000));
        // Order sorts the channels, so arrival order does not matter.
        Assert.Equal(new[] { ConnectionChannel.MULTI_CHANNEL_PRINTER, ConnectionChannel.SINGLE_CHANNEL_STATUS }, services.Found.Order());

        // A 500 ms LE scan keeps the test short.
        BluetoothLeDiscoverer.SetDiscoveryTimeoutInterval(500);
        Assert.Equal(Mac, Assert.IsType<DiscoveredPrinterBluetoothLe>(Discover(h => BluetoothLeDiscoverer.FindPrinters(context, h)).Single()).Address);

        var network = Assert.IsType<DiscoveredPrinterNetwork>(Discover(NetworkDiscoverer.FindPrinters).Single());
        // The discovery data carries this test's serial, and its connection answers.
        Assert.Equal(serial, network.DiscoveryDataMap["SERIAL_NUMBER"]);
        Assert.Equal(Quoted, AskSerial(network.GetConnection()));

        // mB, mW and mE in the URL give two printers: Bluetooth first, then network.
        var url = "http://labelprinter.example/apps/r/nfc?mB=001122334455&mW=001122334456&mE=000000000000";
        Assert.Equal(new[] { typeof(DiscoveredPrinterBluetooth), typeof(DiscoveredPrinterNetwork) },
            Discover(h => UrlPrinterDiscoverer.FindPrinters(url, h, context)).Select(p => p.GetType()));
    }

    [Fact]
    public void K5_LeDiscovery_FinishesWhenBluetoothIsTurnedOffDuringTheScan()
    {
        BluetoothLeDiscoverer.SetDiscoveryTimeoutInterval(500);
        try
        {
            // Bluetooth goes off just after the scan starts; Discover still requires finished.
            Discover(h => { BluetoothLeDiscoverer.FindPrinters(context, h); Phone.Bluetooth.Enabled = false; });
        }
        finally
        {
            // Turned back on even if the scan fails, so later tests see Bluetooth enabled.
            Phone.Bluetooth.Enabled = true;
        }
    }

    [Fact]
    public async Task K5_NetworkDiscoveryToABadAddress_ReportsAnError()
    {
        // An address that cannot be parsed must end in DiscoveryError, not finished.
        NetworkDiscoverer.DiscoveryAddress = "no address";
        var handler = new Handler();
        NetworkDiscoverer.FindPrinters(handler);
        Assert.StartsWith("error: ", await handler.Done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        NetworkDiscoverer.DiscoveryAddress = "127.0.0.1";
    }

    sealed class Reconnected : PrinterReconnectionHandler
    {
        public ZebraPrinterLinkOs Printer;
        public string Firmware;
        public void PrinterOnline(ZebraPrinterLinkOs printer, string firmwareVersion) => (Printer, Firmware) = (printer, firmwareVersion);
    }

    /// <summary>
    /// Forwards each permission request to the action it was built with.
    /// </summary>
    sealed class Requestor(Action<UsbDevice> request) : UsbPermissionRequestor
    {
        public void RequestUsbPermission(UsbDevice usbDevice) => request(usbDevice);
    }

    [Fact]
    public async Task K6_Reestablishers_ReportThePrinterBackOnlineWithItsFirmware()
    {
        // The printer reports this as its firmware when back online.
        printer.Settings["appl.name"] = "V7.7.7";
        var usb = new UsbConnection(UsbManager(), PlugUsbPrinter()) { PermissionRequestor = new Requestor(RequestPermission) };
        var connections = new Connection[] { new BluetoothConnection(Mac), new BluetoothLeConnection(Mac, context), new BluetoothLeStatusConnection(Mac, context), new BtleConnection(Mac, context), usb };
        foreach (var c in connections)
        {
            // Each pass starts with the printer offline, and USB also unplugged.
            printer.Online = false;
            if (c == usb) Phone.Usb.Unplug(UsbName);
            var reconnected = new Reconnected();
            // Baseline of refused attempts before this reestablisher starts.
            var refused = printer.Refused;
            var waiting = Task.Run(() => c.GetConnectionReestablisher(60000).ReestablishConnection(reconnected));
            // Outside USB, waits until the reestablisher has been refused at least once, so it is
            // already retrying when the printer comes back.
            if (c != usb) Until(() => printer.Refused > refused);
            printer.Online = true;
            if (c == usb)
            {
                // Plugged back in without the permission: the reestablisher asks for it through the requestor.
                PlugUsbPrinter(allow: false);
                // The reestablisher's requestor raises the USB permission dialog; allowing it lets
                // the reconnection finish.
                Until(() => Phone.Dialogs.Any(d => d.Title == "USB"));
                Phone.Answer("Allow");
            }
            // 45 s is well inside the 60000 ms threshold given above.
            await waiting.WaitAsync(TimeSpan.FromSeconds(45));
            Assert.Equal("V7.7.7", reconnected.Firmware);
            Assert.NotNull(reconnected.Printer);
        }
    }

    [Fact]
    public async Task K6_PrinterThatStopsAnswering_ReestablisherGivesUpPastItsThreshold()
    {
        printer.Online = false;
        // A 1000 ms threshold with the printer offline throughout.
        var reestablisher = new BluetoothConnection(Mac).GetConnectionReestablisher(1000);
        // Past the threshold the reestablisher throws ConnectionException; 20 s caps the wait.
        await Assert.ThrowsAsync<ConnectionException>(() => Task.Run(() => reestablisher.ReestablishConnection(new Reconnected())).WaitAsync(TimeSpan.FromSeconds(20)));
    }
}
