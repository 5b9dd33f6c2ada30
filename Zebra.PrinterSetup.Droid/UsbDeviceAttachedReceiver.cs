/*
 * Reacts to a USB attach broadcast by running a USB printer discovery and waiting for the printer
 * whose address equals the attached device's name. A match is published on the message bus as a
 * discovered-printer view model. Discovery errors and any exception are published as a general
 * exception instead. The broadcast is ignored while the device management view model reports a
 * connection attempt in progress.
 */
using Android.Content;
using Android.Hardware.Usb;
using Android.Util;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;
using Zebra.PrinterSetup.Droid.Extensions;
using Zebra.PrinterSetup.Services;
using Zebra.PrinterSetup.ViewModels;
using Zebra.PrinterSetup.ViewModels.Interfaces;
using Zebra.Sdk.Printer.Discovery;
using static Zebra.PrinterSetup.Values.MessageBusKeys;
using Splat;

namespace Zebra.PrinterSetup.Droid
{
    // This class gets triggered when the Android OS detects a USB device is connected on any of the ports of the device.
    internal class UsbDeviceAttachedReceiver : BroadcastReceiver, IEnableLogger
    {
        private readonly MainActivity activity;
        private readonly string TAG = typeof(UsbDeviceAttachedReceiver).Name;

        public UsbDeviceAttachedReceiver(MainActivity activity)
        {
            this.activity = activity;
        }

        /// <summary>
        /// Exceptions thrown after the await are still caught by the try block below, since the
        /// rest of the method runs inside it.
        /// </summary>
        public async override void OnReceive(Context context, Intent intent)
        {
            try
            {
                var deviceManagementViewModel = Locator.Current.GetService<DeviceManagementViewModel>();

                // Skipping here stops a new discovery from starting while a connection attempt is
                // already running.
                if (deviceManagementViewModel.IsAttemptingConnection)
                    return;

                UsbDevice device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;

                Log.Info(TAG, "USB device attached: " + device.DeviceName);

                // Bridges the discovery callbacks to a single awaitable result: a matching
                // printer, or null when discovery ends or fails.
                var tcs = new TaskCompletionSource<DiscoveredPrinter>();

                var discoveryHandler = new DeviceDiscoveryHandler(discoveredPrinter =>
                {
                    // Printers whose address does not equal the attached device's name are
                    // ignored.
                    if (discoveredPrinter.Address == device.DeviceName)
                    {
                        // TrySetResult is used because a later finished or error callback would
                        // otherwise throw on a task that already has its result.
                        tcs.TrySetResult(discoveredPrinter); // Set the result immediately
                    }
                },
                () =>
                {
                    // If discovery finishes with no match the result becomes null and nothing is
                    // published.
                    tcs.TrySetResult(null);
                }, 
                (message) => 
                {
                    var generalEx = new GeneralException(new DiscoveryException(message), nameof(OnReceive), nameof(MainActivity));
                    MessageBus.Current.SendMessage(generalEx);
                    tcs.TrySetResult(null);
                });

                UsbDiscoverer.FindPrinters(
                    Android.App.Application.Context,
                    discoveryHandler);

                var printer = await tcs.Task;

                if(printer != null)
                {
                    this.Log().Debug($"Found USB: {printer.Address}");
                    // The view model carries the connection type, address and discovery data of
                    // the matched printer.
                    MessageBus.Current.SendMessage(new DiscoveredPrinterInfoViewModel(printer.GetConnectionType(), printer.Address, printer.DiscoveryDataMap));
                }
            }
            catch (Exception ex)
            {
                var generalEx = new GeneralException(ex, nameof(OnReceive), nameof(UsbDeviceAttachedReceiver));

                MessageBus.Current.SendMessage(generalEx);
            }
        }
    }
}
