/*
 * Reacts to a USB detach broadcast by publishing the detached device's name on the message bus
 * under the UsbPrinterDisconnected key. The broadcast is ignored while the device management view
 * model reports a connection attempt in progress, and any exception is published as a general
 * exception.
 */
using Android.Content;
using Android.Hardware.Usb;
using Android.Util;
using ReactiveUI;
using System;
using System.Linq;
using Xamarin.Forms;
using Zebra.PrinterSetup.Services;
using Zebra.PrinterSetup.ViewModels;
using Zebra.PrinterSetup.ViewModels.Interfaces;
using static Zebra.PrinterSetup.Values.MessageBusKeys;
using Splat;

namespace Zebra.PrinterSetup.Droid
{
    // This class gets triggered when the Android OS detects a USB device is disconnected from any of the ports of the device.
    internal class UsbDeviceDetachedReceiver : BroadcastReceiver
    {
        private readonly MainActivity activity;
        private readonly string TAG = typeof(UsbDeviceDetachedReceiver).Name;

        public UsbDeviceDetachedReceiver(MainActivity activity)
        {
            this.activity = activity;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                var deviceManagementViewModel = Locator.Current.GetService<DeviceManagementViewModel>();

                if (deviceManagementViewModel.IsAttemptingConnection)
                    return;

                UsbDevice device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;

                Log.Info(TAG, "USB device detached: " + device.DeviceName);

                // The name is sent for any detached USB device, with no check that it was a
                // printer.
                MessageBus.Current.SendMessage(device.DeviceName, UsbPrinterDisconnected);
            }
            catch (Exception ex)
            {
                var generalEx = new GeneralException(ex, nameof(OnReceive), nameof(UsbDeviceDetachedReceiver));

                MessageBus.Current.SendMessage(generalEx);
            }
        }
    }
}
