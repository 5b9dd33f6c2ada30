/*
 * Creates Zebra SDK connections for Bluetooth, Bluetooth LE and USB printers and runs printer
 * discovery. USB connections are made one at a time under a static semaphore. When a USB device
 * lacks permission, GetUsbConnection sends an Android permission request on the main thread, then
 * awaits the static PermissionsCompletionSource, which UsbReceiver completes when the permission
 * broadcast arrives. Listing Bluetooth channels opens a connection, runs service discovery with a
 * handler that collects channels, and polls until the handler reports it is finished.
 */
namespace Zebra.PrinterSetup.Droid.Services;

using System.Text;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using Xamarin.Essentials;
using Zebra.PrinterSetup.Interfaces;
using Zebra.PrinterSetup.Values;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;

public class ConnectionManager : IConnectionManager
{
    /// <summary>
    /// Action shared by the permission PendingIntent and UsbReceiver's check, so the receiver only
    /// accepts this broadcast as a result.
    /// </summary>
    public const string ActionUsbPermission = "com.zebra.printersetup.USB_PERMISSION";
    /// <summary>
    /// Static so that UsbReceiver, which Android creates, can complete the task that
    /// GetUsbConnection awaits.
    /// </summary>
    public static TaskCompletionSource<bool>? PermissionsCompletionSource;

    /// <summary>
    /// Allows one GetUsbConnection at a time, so concurrent requests cannot replace each other's
    /// PermissionsCompletionSource.
    /// </summary>
    private static readonly SemaphoreSlim _usbLock = new(1, 1);

    public async Task<string> BuildBluetoothConnectionChannelsString(string macAddress)
    {
        var connection = new BluetoothConnection(macAddress);
        try
        {
            connection.Open();
            var serviceDiscoveryHandler = new ServiceDiscoveryHandlerImplementation();
            BluetoothDiscoverer.FindServices(
                Application.Context, macAddress, serviceDiscoveryHandler);

            // Polls every 100 ms with no timeout until the handler's DiscoveryFinished runs; the
            // result has one channel per line.
            while (!serviceDiscoveryHandler.Finished)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }

            var finishedString = new StringBuilder();
            foreach (var ct in serviceDiscoveryHandler.ConnectionChannels)
                finishedString.AppendLine(ct.ToString());

            return finishedString.ToString();
        }
        finally
        {
            try
            {
                // A ConnectionException during close is ignored, so it cannot hide the result or
                // an earlier exception.
                connection?.Close();
            }
            catch (ConnectionException) { }
        }
    }

    public void FindBluetoothPrinters(DiscoveryHandler discoveryHandler)
    {
        BluetoothDiscoverer.FindPrinters(Application.Context, discoveryHandler);
    }

    public Connection GetBluetoothConnection(string macAddress)
    {
        return new BluetoothConnectionInsecure(macAddress);
    }

    public Connection GetBluetoothLEConnection(string macAddress, Context context)
    {
        return new BluetoothLeConnection(macAddress, context);
    }

    public StatusConnection GetBluetoothStatusConnection(string macAddress)
    {
        return new BluetoothStatusConnection(macAddress);
    }

    public MultichannelConnection GetMultichannelBluetoothConnection(string macAddress)
    {
        return new MultichannelBluetoothConnection(macAddress);
    }


    /// <summary>
    /// Returns null when the device list is missing or has no entry for the address.
    /// </summary>
    private UsbDevice? GetUsbDevice(UsbManager usbManager, string deviceAddress)
    {
        var deviceList = usbManager.DeviceList;
        if (deviceList == null || !deviceList.ContainsKey(deviceAddress))
        {
            return null;
        }
        return deviceList[deviceAddress];
    }

    public async Task<Connection> GetUsbConnection(string symbolicName)
    {
        try
        {
            await _usbLock.WaitAsync().ConfigureAwait(false);

            var usbManager =
                (UsbManager)Application.Context.GetSystemService("usb");
            // Keeps the text after the first colon, so "abc:xyz" gives "xyz"; without a colon
            // IndexOf returns -1 and the whole string is kept.
            var deviceAddress = symbolicName.Substring(symbolicName.IndexOf(":", StringComparison.OrdinalIgnoreCase) + 1);
            var usbDevice = GetUsbDevice(usbManager, deviceAddress);

            if (usbDevice is not null)
            {
                if (!usbManager.HasPermission(usbDevice))
                {
                    // clear Task or it may return built value
                    PermissionsCompletionSource = new();

                    // force to start UI thread for UsbManager.RequestPermission
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        var permissionIntent = new Intent(ActionUsbPermission);
                        permissionIntent.SetPackage("com.zebra.printersetup");

                        var flag = default(PendingIntentFlags);
                        // From Android 12 (API S) a PendingIntent must state its mutability;
                        // Mutable lets the system add the device and grant extras to the
                        // broadcast.
                        if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
                        {
                            flag = PendingIntentFlags.Mutable;
                        }

                        var permissionPendingIntent = PendingIntent.GetBroadcast(Application.Context, 0, permissionIntent, flag);

                        usbManager.RequestPermission(usbDevice, permissionPendingIntent);
                    });

                    // wait until receiving create Android permission request UI and returning any actions result
                    if (!await (PermissionsCompletionSource?.Task ?? Task.FromResult(false)))
                    {
                        // UI permission is not confirmed, so cannot continue.
                        throw new ConnectionException(Strings.ConnectionManager_CannotConnectToUSB);
                    }
                }
                // Reached only after permission is already held or the user has granted it.
                return new UsbConnection(usbManager, usbDevice);
            }
            else
                throw new ConnectionException(string.Format(Strings.ConnectionManager_USBDeviceNotFound, deviceAddress));
        }
        finally
        {
            _usbLock.Release();
        }
    }

    public void GetZebraUsbDirectPrinters(DiscoveryHandler discoveryHandler)
    {
        UsbDiscoverer.FindPrinters(Application.Context, discoveryHandler);
    }

    public List<DiscoveredPrinter> GetZebraUsbDriverPrinters()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Collects the channels found by Bluetooth service discovery and sets Finished when discovery
    /// ends, which the polling loop waits for.
    /// </summary>
    private class ServiceDiscoveryHandlerImplementation : ServiceDiscoveryHandler
    {
        public List<ConnectionChannel> ConnectionChannels { get; private set; }

        public bool Finished { get; private set; }

        public ServiceDiscoveryHandlerImplementation()
        {
            ConnectionChannels = new List<ConnectionChannel>();
        }

        public void DiscoveryFinished()
        {
            Finished = true;
        }

        public void FoundService(ConnectionChannel channel)
        {
            ConnectionChannels.Add(channel);
        }
    }

    /// <summary>
    /// Completes the pending permission task: true only when the action matches, the grant extra is
    /// true and a device is present; any other action gives false, and exceptions fault the task.
    /// TrySet calls ignore a task that is already completed.
    /// </summary>
    public class UsbReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context? context, Intent intent)
        {
            try
            {
                if (ActionUsbPermission.Equals(intent.Action))
                {
                    var usbDevice = (UsbDevice?)intent.GetParcelableExtra(UsbManager.ExtraDevice);
                    bool succeeded = intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false) && usbDevice is not null;
                    PermissionsCompletionSource?.TrySetResult(succeeded);
                }
                else
                {
                    // Failed
                    PermissionsCompletionSource?.TrySetResult(false);
                }
            }
            catch (Exception ex)
            {
                PermissionsCompletionSource?.TrySetException(ex);
            }
        }
    }
}
