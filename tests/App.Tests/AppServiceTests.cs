using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Android.Scene;
using Android.Views.InputMethods;
using Host;
using JalmeTra.BigBang.Interfaces;
using JalmeTra.BigBang.XamForms;
using Splat;
using Xunit;
using Zebra.PrinterSetup.Droid;
using Zebra.PrinterSetup.Droid.Extensions;
using Zebra.PrinterSetup.Droid.Helpers;
using Zebra.PrinterSetup.Droid.Services;
using Zebra.PrinterSetup.Interfaces;
using Zebra.PrinterSetup.Services;
using Zebra.PrinterSetup.Values;
using Zebra.PrinterSetup.ViewModels;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

// The app's services (S1-S7), called through the Locator after the host has launched the app.
public sealed class AppServiceTests : IDisposable
{
    /// <summary>
    /// Locked on each add and read because services may print from background threads while a test
    /// is reading.
    /// </summary>
    readonly List<string> output = new();
    /// <summary>
    /// Built before the constructor body runs: it points network discovery at loopback and the
    /// printer's port, and adds the printer to the phone's Bluetooth devices.
    /// </summary>
    readonly Scene scene = new();
    /// <summary>
    /// Kept so Dispose can unhook them; DialogShown is static, so a handler left attached would
    /// press buttons in later tests.
    /// </summary>
    readonly List<Action<Phone.Dialog>> answerers = new();

    public AppServiceTests()
    {
        Phone.Output = line => { lock (output) output.Add(line); };
        // Pre-granted so no permission prompt appears; S7 revokes BLUETOOTH_CONNECT to bring one
        // up.
        Phone.GrantedPermissions.UnionWith(new[] { "ACCESS_COARSE_LOCATION", "BLUETOOTH_SCAN", "BLUETOOTH_CONNECT" }.Select(p => "android.permission." + p));
        scene.Launch();
    }

    public void Dispose()
    {
        answerers.ForEach(a => Phone.DialogShown -= a);
        // S2 lowers the timeout to 200 ms, so it is set back here; the port needs no reset because
        // the next test's new Scene sets it again.
        NetworkDiscoverer.DiscoveryTimeout = 2000;
        scene.Dispose();
    }

    /// <summary>
    /// With WaitAsync, a task still running after this throws TimeoutException instead of hanging
    /// the run.
    /// </summary>
    static readonly TimeSpan Limit = TimeSpan.FromSeconds(30); // a job that never ends fails the test
    static T Get<T>() => Locator.Current.GetService<T>();
    static IDeviceDiscoverer Discoverer => Get<IDeviceDiscoverer>();
    string Mac => scene.Printer.Settings["bluetooth.address"];
    string Serial => scene.Printer.Settings["device.unique_id"];

    /// <summary>
    /// Polls every 50 ms and gives false, not an exception, once time is up; done is checked before
    /// the clock, so the default 15 s allows about 300 checks.
    /// </summary>
    static bool Until(Func<bool> done, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(50))
            if (DateTime.UtcNow > end) return false;
        return true;
    }

    /// <summary>
    /// The Until result is dropped: if no printer becomes current, this only waits 15 s and the
    /// test's own assertions decide.
    /// </summary>
    void Plug()
    {
        scene.Run("plug");
        Until(() => !Get<DeviceManagementViewModel>().IsAttemptingConnection && Get<PrinterManagementViewModel>().CurrentPrinterInfo != null);
    }

    // Presses the button on each dialog with this title as it shows up.
    void Answer(string title, string button)
    {
        // Answered from Task.Run, off the thread raising DialogShown; the handler stays attached
        // until Dispose, so every later dialog with this title is answered too.
        Action<Phone.Dialog> answerer = d => { if (d.Title == title) Task.Run(() => Phone.Answer(button)); };
        answerers.Add(answerer);
        Phone.DialogShown += answerer;
    }

    /// <summary>
    /// Asks the printer for device.unique_id, waiting up to 3000 ms for a reply and ending it after
    /// 300 ms of quiet; the quotes are trimmed and the connection is always closed.
    /// </summary>
    static string GetSerial(Connection connection)
    {
        if (connection is BluetoothConnection bluetooth)
            bluetooth.TimeToWaitBeforeClose = 0; // the printer stand-in needs no time to take in the data
        connection.Open();
        try { return Encoding.UTF8.GetString(connection.SendAndWaitForResponse(Encoding.UTF8.GetBytes("! U1 getvar \"device.unique_id\"\r\n"), 3000, 300, null)).Trim('"'); }
        finally { connection.Close(); }
    }

    [Fact]
    public void S1_StartDiscoveringDevices_KeepsWhatEachConnectionTypeFinds()
    {
        Plug();
        // The task is not awaited; results are polled instead, and a type with no entry gives
        // null, which is not > 0.
        _ = Discoverer.StartDiscoveringDevices();

        var types = new[] { ConnectionType.USB, ConnectionType.Network, ConnectionType.Bluetooth, ConnectionType.BluetoothLE };
        Assert.True(Until(() => types.All(t => Get<DeviceDiscoveryManager>().DiscoveredDevices.GetValueOrDefault(t)?.Count > 0)));
    }

    [Fact]
    public async Task S2_TryDiscoveringDevice_FindsTheBluetoothPrinter()
    {
        var printer = await Discoverer.TryDiscoveringDevice(new PrinterDiscoveryRequestPacket(Mac, ConnectionType.Bluetooth), TimeSpan.FromSeconds(10));

        Assert.Equal(Mac, printer.Address);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task S2_NetworkPrinterNotDiscovered_IsBuiltFromTheDataItAnswersAtItsAddress(bool manual)
    {
        // A silent UDP socket on a free loopback port becomes the discovery target, and the 200 ms
        // timeout ends discovery fast, so the printer must be built from its answer at the
        // printing port; the expected address leaves the port out.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        NetworkDiscoverer.DiscoveryPort = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;
        NetworkDiscoverer.DiscoveryTimeout = 200;

        var printer = await Discoverer.TryDiscoveringDevice(new PrinterDiscoveryRequestPacket($"127.0.0.1:{scene.Printer.PrintingPort}", ConnectionType.TCP),
            TimeSpan.FromSeconds(2), isManualDiscovery: manual);

        Assert.IsType<DiscoveredPrinterNetwork>(printer);
        Assert.Equal(("127.0.0.1", Serial), (printer.Address, printer.DiscoveryDataMap["SERIAL_NUMBER"]));
    }

    [Fact]
    public async Task S2_VerifyUsb_MatchesTheUsbPrinterBySerialNumberWhenTheAddressDiffers()
    {
        Plug();
        Answer("USB", "Allow");

        // The address is an empty USB port but the serial is the plugged printer's, so with
        // verifyUsb the match is expected by serial, giving back the real address.
        var printer = await Discoverer.TryDiscoveringDevice(new PrinterDiscoveryRequestPacket("/dev/bus/usb/009/009", ConnectionType.USB) { SerialNumber = Serial },
            TimeSpan.FromSeconds(10), verifyUsb: true);

        Assert.Equal((Scene.PrinterUsb, Serial), (printer.Address, printer.DiscoveryDataMap["SERIAL_NUMBER"]));
    }

    [Fact]
    public async Task S2_DiscoveryError_GivesNullAndIsShownAsAnAlert()
    {
        Phone.Bluetooth.Enabled = false;

        Assert.Null(await Discoverer.TryDiscoveringDevice(new PrinterDiscoveryRequestPacket(Mac, ConnectionType.Bluetooth), TimeSpan.FromSeconds(5)));
        // Polled because the alert may show after the call returns.
        Assert.True(Until(() => Phone.Dialogs.Any(d => d.Title == Strings.title_error && d.Message.Contains("disabled"))));
    }

    [Fact]
    public async Task S3_BuildConnection_ReachesThePrinterOverEachConnectionType()
    {
        Plug();
        Answer("USB", "Allow");

        // A matching serial over each type shows that each connection reached the printer; BLE
        // uses the same Bluetooth address.
        foreach (var (type, address) in new[] { (ConnectionType.Bluetooth, Mac), (ConnectionType.BluetoothLE, Mac), (ConnectionType.USB, Scene.PrinterUsb),
                                                (ConnectionType.TCP, $"127.0.0.1:{scene.Printer.PrintingPort}") })
            Assert.Equal(Serial, GetSerial(await Discoverer.BuildConnection(type, address).WaitAsync(Limit)));
    }

    [Fact]
    public async Task S3_UsbPermissionRefused_Throws()
    {
        Plug();
        Answer("USB", "Deny");

        var e = await Assert.ThrowsAsync<ConnectionException>(() => Discoverer.BuildConnection(ConnectionType.USB, Scene.PrinterUsb).WaitAsync(Limit));
        Assert.Equal(Strings.ConnectionManager_CannotConnectToUSB, e.Message);
    }

    [Fact]
    public async Task S3_BluetoothRefused_BuildsNoConnection()
    {
        Phone.Bluetooth.Enabled = false;
        Answer(Strings.BluetoothHelpers_BluetoothNeeded, Strings.BluetoothHelpers_Deny);

        Assert.Null(await Discoverer.BuildConnection(ConnectionType.Bluetooth, Mac).WaitAsync(Limit));
        Assert.False(Phone.Bluetooth.Enabled);
    }

    [Fact]
    public async Task S4_ConnectionManager_ListsTheBluetoothChannels()
    {
        var manager = Get<IConnectionManager>();

        var channels = await manager.BuildBluetoothConnectionChannelsString(Mac).WaitAsync(Limit);

        Assert.Contains(nameof(ConnectionChannel.SINGLE_CHANNEL_STATUS), channels);
        Assert.Throws<NotSupportedException>(() => manager.GetZebraUsbDriverPrinters());
    }

    [Fact]
    public async Task S4_UsbDeviceNotFound_Throws()
    {
        // The expected message names the path without the USB: prefix, and nothing is plugged at
        // that path.
        var e = await Assert.ThrowsAsync<ConnectionException>(() => Get<IConnectionManager>().GetUsbConnection("USB:/dev/bus/usb/009/009").WaitAsync(Limit));
        Assert.Equal(string.Format(Strings.ConnectionManager_USBDeviceNotFound, "/dev/bus/usb/009/009"), e.Message);
    }

    [Fact]
    public void S5_Decorator_DefersTheBluetoothCloseAndANewConnectionClosesTheOldLink()
    {
        var decorator = Get<IConnectionDecorator>();
        var link = Get<IConnectionManager>().GetBluetoothConnection(Mac);
        ((BluetoothConnection)link).TimeToWaitBeforeClose = 0;
        decorator.SetNewConnection(link);

        // Closing the decorator leaves the link open while the decorator reports itself closed;
        // the second read reuses that link, and a new connection closes it.
        Assert.Equal(Serial, GetSerial(decorator));
        Assert.True(link.Connected && !decorator.Connected);
        Assert.Equal(Serial, GetSerial(decorator));
        decorator.SetNewConnection(Get<IConnectionManager>().GetBluetoothConnection(Mac));
        Assert.False(link.Connected);
    }

    /// <summary>
    /// Returns null for every call, giving a Connection that is not a ConnectionWithWriteLogging.
    /// </summary>
    public class PlainConnection : DispatchProxy
    {
        protected override object Invoke(MethodInfo method, object[] args) => null;
    }

    [Fact]
    public void S5_Decorator_RefusesAConnectionWithoutWriteLogging()
    {
        // Assert.Throws matches the exact type, so a derived exception would fail here.
        var e = Assert.Throws<Exception>(() => Get<IConnectionDecorator>().SetNewConnection(DispatchProxy.Create<Connection, PlainConnection>()));
        Assert.Equal("Require a ConnectionWithWriteLogging", e.Message);
    }

    [Fact]
    public void S6_ConnectivityAnalyticsAndCrashlytics()
    {
        var connectivity = Get<IDeviceConnectivity>();
        Assert.True(connectivity.IsConnectedToBluetooth() && connectivity.IsConnectedToWifi() && !connectivity.IsConnectedToUsb());

        Logger.Current.LogEvent("Discovering", "Printer", "TapToPair", "Printer:TapToPair");
        var values = new Dictionary<string, string> { ["Page"] = "Main" };
        var analytics = (AndroidFirebaseAnalytics)Get<IAnalytics>();
        // The same dictionary is passed twice and must still hold only Page, so the timing never
        // lands in the caller's dictionary; 2 s is logged as LoadTime=2000.
        analytics.LogPerformance("Load", TimeSpan.FromSeconds(1), values);
        analytics.LogPerformance("Load", TimeSpan.FromSeconds(2), values);
        Assert.Equal("Main", Assert.Single(values).Value);
        Get<IFirebaseCrashlytics>().EnableCrashlytics(true);
        var keyboard = (InputMethodManager)Phone.Current.GetSystemService(Android.Content.Context.InputMethodService);
        // The decor view is attached, so its window token is set; DismissKeyboard must hide the
        // keyboard through that token.
        keyboard.ShowSoftInput(Phone.Current.Window.DecorView, 0);
        Get<IKeyboardManager>().DismissKeyboard();
        Assert.Null(keyboard.ShownFor);

        lock (output)
        {
            Assert.Contains(output, l => l.Contains("Logging event: TapToPair"));
            Assert.Contains(output, l => l.Contains("Logging event: Load") && l.Contains("LoadTime=2000"));
            Assert.Contains(output, l => l.Contains("Crashlytics collection enabled"));
        }
    }

    [Fact]
    public async Task S7_EnableBluetooth_TurnsTheRadioOnWhenAllowed()
    {
        // With the radio off and BLUETOOTH_CONNECT revoked, EnableBluetooth must get past both the
        // enable prompt and the permission dialog; the Alert answer serves the AlertAsync check.
        Phone.Bluetooth.Enabled = false;
        Phone.GrantedPermissions.Remove("android.permission.BLUETOOTH_CONNECT");
        Answer(Strings.BluetoothHelpers_BluetoothNeeded, Strings.BluetoothHelpers_Allow);
        Answer("Permission", "Allow");
        Answer("Alert", "No");

        Assert.True(await BluetoothHelpers.EnableBluetooth(Phone.Current).WaitAsync(Limit));
        Assert.True(Phone.Bluetooth.Enabled);
        Assert.False(await Phone.Current.AlertAsync("Alert", "Continue?", "Yes", "No").WaitAsync(Limit));
        // mB is expected to be read even though the last part has no '=', and to be formatted with
        // a colon after each two hex digits: AABBCCDDEEFF becomes AA:BB:CC:DD:EE:FF.
        Assert.Equal("AA:BB:CC:DD:EE:FF", new ZebraUrlParser().GetVariables("http://x/?mB=AABBCCDDEEFF&bad")["mB"].FormatBluetoothAddress());
    }
}
