/*
 * Android launch activity that starts the Xamarin.Forms app, registers the platform services in
 * the Splat Locator, and turns USB-attach intents, NFC tags and matching web links into printer
 * discovery whose outcome is published on the ReactiveUI MessageBus. USB and NFC handling share
 * DeviceManagementViewModel.IsAttemptingConnection as a guard: each handler returns at once while
 * it is set, sets it for the duration of its work, and clears it in a finally block. The NFC path
 * reads the first NDEF record as text, FindPrinters pulls Bluetooth and network addresses out of
 * that URL, TryBroadcastingNfc gathers them into candidates, and HandleNfc tries each candidate
 * through IDeviceDiscoverer until one answers. The USB path runs UsbDiscoverer and keeps the
 * printer whose address matches the attached device's name. Both paths show a loading notification
 * on the main thread and dismiss it on every exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Aurora;
using JalmeTra.BigBang.DataCache.Disk;
using JalmeTra.BigBang.Droid;
using JalmeTra.BigBang.Droid.Services;
using JalmeTra.BigBang.Interfaces;
using JalmeTra.BigBang.XamForms;
using JalmeTra.BigBang.XamForms.PopUp;
using Newtonsoft.Json;
using ReactiveUI;
using Rg.Plugins.Popup;
using Splat;
using Zebra.PrinterSetup.ViewModels;
using Zebra.PrinterSetup.Droid.Services;
using Zebra.PrinterSetup.Extensions;
using Zebra.PrinterSetup.Interfaces;
using Zebra.PrinterSetup.Services;
using Zebra.PrinterSetup.UserInterface.Pages;
using Zebra.PrinterSetup.Values;
using Zebra.Sdk.Printer.Discovery;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Zebra.PrinterSetup.Droid.Extensions;
using static JalmeTra.BigBang.Observables;
using static Zebra.PrinterSetup.Values.MessageBusKeys;
using NativeMedia;
using Plugin.Messaging;
using Settings = Zebra.PrinterSetup.Values.Settings;
using Zebra.PrinterSetup.Droid.Helpers;
using Application = Xamarin.Forms.Application;
using Environment = Android.OS.Environment;

namespace Zebra.PrinterSetup.Droid
{
    /// <summary>
    /// Because of SingleInstance launch mode, intents that arrive while the activity exists come to
    /// OnNewIntent, not to a new instance. The configuration changes listed here are handled
    /// without recreating the activity. Both intent filters match http and https links with the
    /// /apps/r/nfc path on the listed hosts. One filter catches link taps (ACTION_VIEW) and the
    /// other catches NDEF tags that Android dispatches while reader mode is off.
    /// </summary>
    [Activity(Label = "Printer Setup", Icon = "@mipmap/icon", Theme = "@style/SplashScreen", Name = "com.zebra.printersetup.MainActivity", MainLauncher = true,
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode |
                                     ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize, LaunchMode = LaunchMode.SingleInstance, ScreenOrientation = ScreenOrientation.Portrait)]
    [
        IntentFilter
        (
            new[] { Intent.ActionView },
            Categories = new string[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
            DataHosts = new string[] { "printer-vendor.example", "www.printer-vendor.example" }, DataPath = "/apps/r/nfc", DataSchemes = new string[] { "http", "https" }
        )
    ]
    [
        IntentFilter
        (
            new[] {NfcAdapter.ActionNdefDiscovered},
            Categories = new string[] {Intent.CategoryDefault, Intent.CategoryBrowsable},
            DataHosts = new string[] { "printer-vendor.example", "www.printer-vendor.example" }, DataPath = "/apps/r/nfc", DataSchemes = new string[] { "http", "https" }
        )
    ]
    public class MainActivity :  FormsAppCompatActivity, NfcAdapter.IReaderCallback, IToggleUsb, IEnableLogger
    {
        // Request code used for both the coarse-location and the Bluetooth permission requests
        // below.
        public const int AccessCoarseLocationPermissionRequestCode = 815;
        // GetAddress treats a URL variable equal to this value as an interface the printer does
        // not have, and returns null for it.
        private static readonly string INTERFACE_NOT_PRESENT = "000000000000";
        // Receiver for USB-detach broadcasts. It is created in each OnResume and released by
        // DetachBroadcastReceivers.
        private BroadcastReceiver _detachedReceiver;
        // Manifest component for the USB-detect receiver, named by the literal package.
        // EnableUsbListener and DisableUsbListener switch its enabled state.
        private readonly ComponentName _usbDetectComponent = new ComponentName("com.zebra.printersetup", "com.zebra.printersetup.UsbDetect");
        // Kept in a field so the USB-permission receiver registered in OnCreate stays referenced
        // by the activity.
        private BroadcastReceiver _usbPermissionReceiver;

        public MainActivity()
        {
            // Runs in the constructor, so it takes effect before OnCreate performs any of its
            // initialisation or registrations.
            PlatformRegistrationManager.SetRegistrationNamespaces(RegistrationNamespace.None);
        }

        // Initialises the UI frameworks, fills the service locator, sets up the window, loads the
        // Forms App, and then starts permission requests and USB listening. The order matters:
        // services must be registered before LoadApplication so the App can resolve them.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            // The barcode renderers, Forms and Essentials are initialised before any Forms page is
            // created by LoadApplication below.
            BarcodeScanner.Mobile.XamarinForms.Droid.RendererInitializer.Init();
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            // These RegisterConstant calls store single instances, so every later GetService call
            // for the interface returns the same object.
            Locator.CurrentMutable.RegisterConstant(new KeyboardManager(this), typeof(IKeyboardManager));
            Locator.CurrentMutable.RegisterConstant(new AndroidPrintSearch(this), typeof(IDeviceDiscoverer));

            var deviceInfo = new AndroidDeviceInfo(this);
            Locator.CurrentMutable.RegisterConstant(deviceInfo, typeof(IDeviceInfo));
            Locator.CurrentMutable.RegisterConstant(new DiskDataCache(deviceInfo, null, 2), typeof(IDataCache));
            // The activity itself serves IToggleUsb, so shared code can reach EnableUsbListener
            // and DisableUsbListener through the locator.
            Locator.CurrentMutable.RegisterConstant(this, typeof(IToggleUsb));
            Locator.CurrentMutable.RegisterConstant(new JalmeTra.BigBang.Droid.Services.EmbeddedResource(), typeof(IEmbeddedResource));
            Locator.CurrentMutable.RegisterConstant(new JalmeTra.BigBang.Droid.Services.FileSelection(), typeof(IFileSelection));
            Locator.CurrentMutable.RegisterConstant(new ConnectionManager(), typeof(IConnectionManager));
            Locator.CurrentMutable.RegisterConstant(new AndroidDeviceConnectivity(), typeof(IDeviceConnectivity));
            Locator.CurrentMutable.RegisterConstant(new AndroidConnectionDecorator(), typeof(IConnectionDecorator));
            Locator.CurrentMutable.RegisterConstant(new AndroidFirebaseAnalytics(this), typeof(IAnalytics));
            Locator.CurrentMutable.RegisterConstant(new AndroidFirebaseCrashlytics(), typeof(IFirebaseCrashlytics));

            // Initialises the popup library before OnBackPressed starts routing back presses
            // through Popup.SendBackPressed.
            Popup.Init(this);
            NativeMedia.Platform.Init(this, savedInstanceState);

            JalmeTra.BigBang.XamForms.ComponentLoader.Init();
            Aurora.ComponentLoader.Init("ZebraPrinterSetup");
            // Load embedded resource assembly files -- We only need to load the originating assembly for Android to pick up all embedded assembly resources.
            EmbeddedResourceLoader.LoadAssembly(typeof(MainActivity).Assembly);

            CrossMessaging.Current.Settings().Email.UseStrictMode = false;

            // Android requires window features to be requested before content is set, so this
            // comes before base.OnCreate and LoadApplication.
            Window.RequestFeature(global::Android.Views.WindowFeatures.ActionBar);
            Window.ClearFlags(WindowManagerFlags.TranslucentStatus);            
            Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

            base.OnCreate(savedInstanceState);
            LoadApplication(new App());

            // Neither bool result is used here. Each call only starts an asynchronous request when
            // permission is missing, and the answer arrives in OnRequestPermissionsResult.
            GetAccessCoarseLocationPermission();
            GetAccessBluetoothPermission();
            // Enables the manifest USB-detect component so attach events can still reach the app
            // after this activity is gone.
            EnableUsbListener();

            // Register the broadcast receiver for when the app is open
            _usbPermissionReceiver = new ConnectionManager.UsbReceiver();
            // On API level 33 and above the overload with a flags argument is used. Older levels
            // use the two-argument form.
            if ((int)Build.VERSION.SdkInt >= 33)
            {
                RegisterReceiver(_usbPermissionReceiver, new IntentFilter(ConnectionManager.ActionUsbPermission), ActivityFlags.FromBackground);
            }
            else
            {
                RegisterReceiver(_usbPermissionReceiver, new IntentFilter(ConnectionManager.ActionUsbPermission));
            }
            // Listens for USB attach broadcasts while the app is running, in addition to attach
            // intents delivered to OnPostCreate and OnNewIntent.
            RegisterReceiver(new UsbDeviceAttachedReceiver(this), new IntentFilter(UsbManager.ActionUsbDeviceAttached));

            // Change the back to default theme
            SetTheme(Resource.Style.AppTheme);
        }

        // Handles the intent that launched the activity. OnNewIntent covers later ones. The work
        // runs on a thread-pool task so the discovery wait does not block creation.
        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            base.OnPostCreate(savedInstanceState);

            Task.Run
            (
                async () =>
                {
                    // The routing is the same as in OnNewIntent: USB attach goes to HandleUsb, and
                    // NDEF-discovered or view links go to HandleNfc. Other actions, such as a
                    // normal launcher start, do nothing.
                    if (Intent.Action == UsbManager.ActionUsbDeviceAttached)
                        await HandleUsb(Intent);
                    else if (Intent.Action == NfcAdapter.ActionNdefDiscovered || Intent.Action == Intent.ActionView)
                        await HandleNfc(Intent);
                }
            );
        }

        // Reader mode and the detach receiver are active only while the activity is in the
        // foreground. OnPause undoes both.
        protected override void OnResume()
        {
            base.OnResume();
            // Releases any earlier detach receiver first, so the activity never registers two at
            // once.
            DetachBroadcastReceivers();

            var adapter = NfcAdapter.GetDefaultAdapter(this);
            // The activity is its own reader callback, so tags read while resumed arrive at
            // OnTagDiscovered. On devices without NFC the adapter is null and this step is
            // skipped.
            adapter?.EnableReaderMode(this, this, NfcReaderFlags.NfcA | NfcReaderFlags.NfcB | NfcReaderFlags.NfcF | NfcReaderFlags.NfcV | NfcReaderFlags.NfcBarcode, null);

            // A new receiver is created on every resume because DetachBroadcastReceivers disposes
            // the previous one.
            _detachedReceiver = new UsbDeviceDetachedReceiver(this);
            RegisterReceiver(_detachedReceiver, new IntentFilter(UsbManager.ActionUsbDeviceDetached));
        }

        // Must mirror OnResume: reader mode is turned off and the detach receiver is released
        // while the activity is not in the foreground.
        protected override void OnPause()
        {
            base.OnPause();
            var adapter = NfcAdapter.GetDefaultAdapter(this);
            adapter?.DisableReaderMode(this);

            DetachBroadcastReceivers();
        }

        private void DetachBroadcastReceivers()
        {
            // The non-zero Handle check skips a receiver that has already been disposed. This
            // covers the OnPause then OnResume sequence, where both call this method before a new
            // receiver exists.
            if (_detachedReceiver is { } detachedReceiver && detachedReceiver.Handle != IntPtr.Zero)
            {
                UnregisterReceiver(detachedReceiver);
                detachedReceiver?.Dispose();
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
            base.OnActivityResult(requestCode, resultCode, intent);

            // Only results that NativeMedia recognises as its own are forwarded to it.
            if (NativeMedia.Platform.CheckCanProcessResult(requestCode, resultCode, intent))
                NativeMedia.Platform.OnActivityResult(requestCode, resultCode, intent);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Essentials must see permission results for its own permission requests to complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public override void OnBackPressed()
        {
            // Any open popup gets the back press first. base.OnBackPressed is passed as the
            // fallback used when no popup consumes it.
            Popup.SendBackPressed(base.OnBackPressed);
        }

        // The intent is routed the same way as in OnPostCreate, but each route is logged as an
        // analytics event first. Because the method is async void, awaits happen on the calling UI
        // thread context.
        protected override async void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            if (intent.Action == UsbManager.ActionUsbDeviceAttached)
            {
                Logger.Current.LogEvent("Discovering", "Printer", "UsbConnected", "Printer:UsbConnected");
                await HandleUsb(intent);
            }
            else if (intent.Action == NfcAdapter.ActionNdefDiscovered || intent.Action == Intent.ActionView)
            {
                Logger.Current.LogEvent("Discovering", "Printer", "TapToPair", "Printer:TapToPair");
                await HandleNfc(intent);
            }
        }

        #region - Detect / Handle USB -

        // Finds the printer behind a USB attach intent and publishes it under UsbPrinterConnected.
        // If discovery does not find it, an error is published instead. Several vendor devices
        // attached at once produce a MultipleUsbDevicesConnected message and no discovery.
        private async Task HandleUsb(Intent intent)
        {
            var deviceManagementViewModel = Locator.Current.GetService<DeviceManagementViewModel>();
            // Guards against overlapping attempts from USB and NFC handlers. The flag is shared
            // through the locator's DeviceManagementViewModel.
            if (deviceManagementViewModel.IsAttemptingConnection)
                return;

            // NOTE: Multiple Device Workaround
            // For a reason I haven't figured out yet we get 2 or 3 USB device attached intents. Even if we check to see
            // if IsAttemptingConnection. Instead, we check for the number of known mass storage devices. This seems to
            // work most of the time, I think because the other one comes through before the mass storage one?! If we see
            // more than 1 device found we report that multiple USB devices are connected.
            try
            {
                // Every return after this point, including the early ones, passes through the
                // finally block that clears the flag.
                deviceManagementViewModel.SetIsAttemptingConnection(true, "HandleUsb");

                // when started in usb printer mode first grab the printer out of the extras and attempt to
                // establish a connection.
                if (!(intent.GetParcelableExtra(UsbManager.ExtraDevice) is UsbDevice device))
                {
                    // Intents without a UsbDevice extra end here, with no notification shown.
                    return;
                }

                var usbManager = ApplicationContext.GetSystemService(UsbService) as UsbManager;

                // Counts attached devices whose VendorId is 2655. For example, two such devices
                // give Count 2, which is reported instead of attempting discovery.
                var mssDevices = usbManager.DeviceList.Where(x => x.Value?.VendorId == 2655).ToList();
                if (mssDevices.Count > 1) //This should be handled above, but just in case
                {
                    // The attached device's name is sent so listeners can say which device
                    // triggered the message.
                    MessageBus.Current.SendMessage(device.DeviceName, MultipleUsbDevicesConnected);
                    deviceManagementViewModel.SetIsAttemptingConnection(false, "HandleUsb");
                    return;
                }

                try
                {
                    // Display Searching for Printer indicator
                    await UnitDefault
                          .Select
                           (
                               _ => new NotificationWithIcon
                               {
                                   Header = Strings.title_searching_for_printer,
                                   Message = Strings.Connectivity_ConnectingUSB
                               }
                           )
                          .ObserveOn(RxApp.MainThreadScheduler)
                          .ShowLoadingNotification(ApplicationBase.Current.MainPage);

                    // Attempt Connection
                    var tcs = new TaskCompletionSource<DiscoveredPrinter>();
                    // Records that the error callback already published a message, so the
                    // not-found message below is not sent a second time.
                    var failed = false;

                    // The handler uses three callbacks: found-printer, finished and error. Only
                    // the first TrySetResult on the task takes effect, so a matching printer found
                    // before DiscoveryFinished wins, and later calls are ignored.
                    var discoveryHandler = new DeviceDiscoveryHandler
                             (
                                 x =>
                                 {
                                     // A USB printer counts as the attached one only when its
                                     // discovered address equals the UsbDevice's DeviceName.
                                     if (x.Address == device.DeviceName)
                                         tcs.TrySetResult(x);
                                 },
                                 () => tcs.TrySetResult(null),
                                 message =>
                                 {
                                     failed = true;
                                     MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(message), "HandleUsb", "MainActivity"));
                                     tcs.TrySetResult(null);
                                 }
                             );

                    // Discovery reports through the handler callbacks. The await below waits for
                    // whichever callback completes the task first.
                    UsbDiscoverer.FindPrinters(this, discoveryHandler);
                    var discoveryPrinter = await tcs.Task;
                    // The notification is dismissed before any result message is sent, whatever
                    // the outcome.
                    await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);

                    // A found printer is published under UsbPrinterConnected. A null result comes
                    // either from the error callback or from the finished callback with no match.
                    if (discoveryPrinter != null)
                    {
                        MessageBus.Current.SendMessage(new DiscoveredPrinterInfoViewModel(ConnectionType.USB, discoveryPrinter.Address, discoveryPrinter.DiscoveryDataMap), MessageBusKeys.UsbPrinterConnected);
                    }
                    else if (!failed) // an error has already been reported by the handler above
                    {
                        // Sent only when discovery finished without matching the attached device.
                        MessageBus.Current.SendMessage(new ExceptionInformationViewModel(new DiscoveryException(Strings.DeviceManagement_CheckYourSettings), "HandleUsb", "MainActivity")
                        {
                            Header = Strings.title_printer_not_found
                        });
                    }
                }
                catch (Exception e)
                {
                    // Dismisses the notification again on failure, because an exception can skip
                    // the dismissal above.
                    await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);
                    MessageBus.Current.SendMessage(new GeneralException(e, "HandleUsb", "MainActivity"));
                }
            }
            finally
            {
                // Always clears the flag, including after the early returns and the
                // multiple-device case.
                deviceManagementViewModel.SetIsAttemptingConnection(false, "MainActivity");
            }
        }

        #endregion

        #region - Enable/Disable USB Listener -

        /// <summary>
        ///     Attempting to set the component enabled to be able to trigger new intents for USB connections once the app has
        ///     been closed was only successful in SetComponentEnabledSetting because we were setting the component using the
        ///     actual package name and not the Context Application package name. These methods ensure that we are able to
        ///     handle new connections attempts after the app is closed.
        /// </summary>
        public void EnableUsbListener()
        {
            var pm = ApplicationContext.PackageManager;

            var status = pm.GetComponentEnabledSetting(_usbDetectComponent);

            // Default, Disabled and DisabledUser all mean the component is not explicitly enabled,
            // so it is switched on. An already Enabled component is left alone, avoiding a
            // package-manager write on every launch.
            if (status is ComponentEnabledState.Default or ComponentEnabledState.Disabled or ComponentEnabledState.DisabledUser)
            {
                pm.SetComponentEnabledSetting(_usbDetectComponent, ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);
                this.Log().Debug("Enabling USB Listener");
            }
        }

        // Exposed through IToggleUsb. It only turns off a component that is explicitly Enabled, so
        // a component in the Default state is not changed.
        public void DisableUsbListener()
        {
            var pm = ApplicationContext.PackageManager;

            var status = pm.GetComponentEnabledSetting(_usbDetectComponent);

            // DontKillApp keeps the running process alive while the component state changes.
            if (status == ComponentEnabledState.Enabled)
            {
                pm.SetComponentEnabledSetting(_usbDetectComponent, ComponentEnabledState.Disabled, ComponentEnableOption.DontKillApp);
                this.Log().Debug("Disabling USB Listener");
            }
        }

        #endregion

        #region - Detect / Handle NFC -

        // Reader-mode callback registered in OnResume. A tag that is not NDEF yields a null Ndef,
        // and a tag with no cached message yields null too; HandleNfc then finds no payload and
        // returns.
        public async void OnTagDiscovered(Tag tag)
        {
            var ndef = Ndef.Get(tag);
            await HandleNfc(ndef?.CachedNdefMessage);
        }

        // Only the first message in the intent's NDEF extra is used. Link intents with no such
        // extra, such as a plain ACTION_VIEW, do nothing.
        private async Task HandleNfc(Intent intent)
        {
            var messages = intent.GetParcelableArrayExtra(NfcAdapter.ExtraNdefMessages);
            if (messages != null && messages.Any())
            {
                if (messages.FirstOrDefault() is NdefMessage ndefMessage)
                {
                    await HandleNfc(ndefMessage);
                }
            }
        }

        // Turns an NDEF message into candidate printer connections, then tries them in order. The
        // first printer that answers is published. If none answers, or the tag lists no address, a
        // printer-not-found message is published instead. It shares the IsAttemptingConnection
        // guard with HandleUsb.
        private async Task HandleNfc(NdefMessage ndefMessage)
        {
            // Check if a connection is already being established
            var deviceManagementViewModel = Locator.Current.GetService<DeviceManagementViewModel>();
            // The guard is checked before the flag is set. Overlapping tag reads, or a tag read
            // during a USB attempt, are therefore dropped rather than queued.
            if (deviceManagementViewModel.IsAttemptingConnection)
                return;

            try
            {
                try
                {
                    deviceManagementViewModel.SetIsAttemptingConnection(true, "MainActivity");

                    // Only the first record of the message is read. FindPrinters later tests the
                    // text with Contains, so extra bytes before the URL in the payload do not stop
                    // a match.
                    var ndefRecord = ndefMessage?.GetRecords()?.FirstOrDefault();
                    var payload = ndefRecord?.GetPayload();
                    // The payload bytes are decoded with Java's String constructor. A missing
                    // message, record or payload gives null and ends the method.
                    var ndefData = payload != null ? new Java.Lang.String(payload) : null;

                    if (ndefData == null)
                        return;

                    // Check for Limited Pairing info
                    if (Settings.ShouldShowLimitedPairingDialog)
                    {
                        // When the setting asks for it, the limited-pairing dialog is awaited
                        // before any search starts.
                        await UnitDefault
                            .PromptLimitedPairingModeDialog(CancellationToken.None, true);
                    }

                    try
                    {
                        // Display Searching for Printer indicator
                        var pm = Locator.Current.GetService<PrinterManagementViewModel>();
                        await UnitDefault
                              .Select
                               (
                                   _ => new NotificationWithIcon
                                   {
                                       Header = Strings.title_searching_for_printer,
                                       Message = Strings.Connectivity_LookingForTapToPair,
                                       Icon = "nfc.svg"
                                   }
                               )
                              .ObserveOn(RxApp.MainThreadScheduler)
                              .ShowLoadingNotification(ApplicationBase.Current.MainPage);
                        var discoverNfcPrinters = await TryBroadcastingNfc(ndefData.ToString());
                        // Null follows a discovery error that TryBroadcastingNfc has already reported.
                        if (discoverNfcPrinters == null)
                            return;

                        // An empty list means the URL held no usable address, for example when
                        // Bluetooth could not be enabled and no network address was present.
                        if (!discoverNfcPrinters.Any()) // If we didn't find any devices, report that no printer address was found
                        {
                            await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);

                            MessageBus.Current.SendMessage(new ExceptionInformationViewModel(new DiscoveryException(Strings.Exception_UnableToFindAddress), "HandleNfc", "MainActivity")
                            {
                                Header = Strings.title_printer_not_found
                            });

                            deviceManagementViewModel.SetIsAttemptingConnection(false, "MainActivity");
                            return;
                        }

                        // Attempt to use QR Code printer if it was scanned.
                        if (pm.CurrentPrinterInfo != null && discoverNfcPrinters.Any(printer => printer.Address == pm.CurrentPrinterInfo.Address))
                        {
                            // The printer already held by PrinterManagementViewModel is among the
                            // tag's addresses, so the search ends quietly with no message sent.
                            await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);

                            deviceManagementViewModel.SetIsAttemptingConnection(false, "MainActivity");
                            return;
                        }

                        // The loading notification's view model is updated per attempt, so the
                        // message shows which connection type is being tried.
                        var infoPopup = Locator.Current.GetService<LoadingNotification>();
                        var deviceDiscoverer = Locator.Current.GetService<IDeviceDiscoverer>();

                        // OrderByDescending is stable, so this puts Bluetooth first, BluetoothLE
                        // second, and keeps the rest in discovery order. For example, [Wireless,
                        // BluetoothLE, Bluetooth] becomes [Bluetooth, BluetoothLE, Wireless].
                        foreach (var printer in discoverNfcPrinters
                                                .OrderByDescending(x => x.ConnectionType == ConnectionType.Bluetooth)
                                                .ThenByDescending(x => x.ConnectionType == ConnectionType.BluetoothLE))
                        {
                            // Bluetooth must be on before any Bluetooth-type attempt. If the user
                            // declines, the remaining candidates, network ones included, are not
                            // tried.
                            if (printer.ConnectionType.IsBluetoothType())
                            {
                                var bluetoothEnabled = await BluetoothHelpers.EnableBluetooth(this);
                                if (!bluetoothEnabled)
                                {
                                    await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);

                                    MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(Strings.Bluetooth_BluetoothMustBeEnabled), "HandleNfc", "MainActivity"));
                                    deviceManagementViewModel.SetIsAttemptingConnection(false, "MainActivity");
                                    return;
                                }
                            }

                            // The connection type is translated for display and inserted into the
                            // localised message format.
                            infoPopup.ViewModel.Message = string.Format(Strings.Android_NfcAttemptingConnection, Translations.Translate(printer.ConnectionType));
                            // Each attempt searches for Durations.DiscoveryAttemptDuration, then
                            // asks the address directly. The first non-null result is reported and
                            // ends the loop.
                            var discoveredPrinter = await deviceDiscoverer.TryDiscoveringDevice(printer, Durations.DiscoveryAttemptDuration);

                            // The published message carries no key, unlike the USB path's
                            // UsbPrinterConnected.
                            if (discoveredPrinter != null)
                            {
                                await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);

                                this.Log().Debug($"Found NFC: {discoveredPrinter.Address}");
                                MessageBus.Current.SendMessage(new DiscoveredPrinterInfoViewModel(discoveredPrinter.GetConnectionType(), discoveredPrinter.Address, discoveredPrinter.DiscoveryDataMap));

                                return;
                            }
                        }

                        // Reached only when every candidate returned null.
                        await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);
                        MessageBus.Current.SendMessage(new ExceptionInformationViewModel(new DiscoveryException(Strings.DeviceManagement_CheckYourSettings), "HandleNfc", "MainActivity")
                        {
                            Header = Strings.title_printer_not_found
                        });
                    }
                    finally
                    {
                        // Runs on every exit from the inner block, including early returns, so the
                        // notification is never left showing.
                        await UnitDefault.ObserveOn(RxApp.MainThreadScheduler).DismissLoadingNotification(ApplicationBase.Current.MainPage);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the steps above is published rather than rethrown. The
                    // outer finally still clears the flag.
                    MessageBus.Current.SendMessage(new GeneralException(e, "HandleNfc", "MainActivity"));
                }
            }
            finally
            {
                // Clears the guard flag on every exit.
                deviceManagementViewModel.SetIsAttemptingConnection(false, "MainActivity");
            }
        }

        #endregion

        #region - Permissions (Location/Bluetooth) -

        // Returns true only when both Bluetooth and BluetoothAdmin are already granted. Otherwise
        // it starts a request and returns false before the user answers.
        private bool GetAccessBluetoothPermission()
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Bluetooth) == Permission.Granted
                && ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothAdmin) == Permission.Granted)
            {
                return true;
            }

            // Only the Bluetooth permission's rationale flag is checked. The request that follows
            // asks for both permissions.
            if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.Bluetooth))
            {
                var alert = new AlertDialog.Builder(this);
                alert.SetTitle(Strings.Alert_PermissionRequired);
                alert.SetMessage(Strings.Alert_PermissionLocation);
                alert.SetPositiveButton(Strings.dismiss, OnBluetoothPermissionRequiredDialogOkClicked);
                // The dialog cannot be cancelled, so closing it always goes through the button,
                // which then sends the permission request.
                alert.SetCancelable(false);
                alert.Show();
            }
            else
            {
                RequestBluetoothPermission();
            }

            return false;
        }

        private void OnBluetoothPermissionRequiredDialogOkClicked(object sender, DialogClickEventArgs e)
        {
            RequestBluetoothPermission();
        }

        private void RequestBluetoothPermission()
        {
            // Shares the coarse-location request code, so both requests report to
            // OnRequestPermissionsResult under the same code.
            ActivityCompat.RequestPermissions(this, new[] {Android.Manifest.Permission.Bluetooth, Android.Manifest.Permission.BluetoothAdmin}, AccessCoarseLocationPermissionRequestCode);
        }

        // Follows the same grant, rationale-dialog and request sequence as
        // GetAccessBluetoothPermission, for AccessCoarseLocation only.
        private bool GetAccessCoarseLocationPermission()
        {
            // Returns at once when permission is already granted, so no dialog or request is
            // shown.
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessCoarseLocation) == Permission.Granted)
            {
                return true;
            }

            if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.AccessCoarseLocation))
            {
                var alert = new Android.App.AlertDialog.Builder(this);
                alert.SetTitle(Strings.Alert_PermissionRequired);
                alert.SetMessage(Strings.Alert_PermissionLocation);
                alert.SetPositiveButton(Strings.dismiss, OnPermissionRequiredDialogOkClicked);
                alert.SetCancelable(false);
                alert.Show();
            }
            else
            {
                RequestAccessCoarseLocationPermission();
            }

            // False means a request or dialog is pending, not that the user refused.
            return false;
        }

        private void OnPermissionRequiredDialogOkClicked(object sender, DialogClickEventArgs e)
        {
            RequestAccessCoarseLocationPermission();
        }
        private void RequestAccessCoarseLocationPermission()
        {
            // The result is reported to OnRequestPermissionsResult.
            ActivityCompat.RequestPermissions(this, new[] {Android.Manifest.Permission.AccessCoarseLocation}, AccessCoarseLocationPermissionRequestCode);
        }

        #endregion

        #region - Support Methods -

        // Runs USB discovery and publishes a DiscoveredPrinterInfoViewModel for the last printer
        // the discoverer reported, if any. The bool result on the task is awaited but not
        // examined.
        private async void ConnectToUsbPrinterOnLaunch(string deviceName)
        {
            var tcs = new TaskCompletionSource<bool>();

            DiscoveredPrinter dp = null;
            var handler = new DeviceDiscoveryHandler
                          (
                              x =>
                              {
                                  // A match on deviceName completes the wait early, but discovery
                                  // may still report more printers after this.
                                  if (x.Address == deviceName)
                                      tcs.TrySetResult(true);
                                  // Set for every reported printer, matching or not. The value
                                  // published below is whichever printer was reported last before
                                  // the await resumed.
                                  dp = x;
                              },
                              () => tcs.TrySetResult(true),
                              err => tcs.TrySetResult(false)
                          );

            UsbDiscoverer.FindPrinters(global::Android.App.Application.Context, handler);
            var res = await tcs.Task; //Ignore this warning. tcs.Task is populated by the anon methods above distributed to the handler, so okay to await like this.

            // Even after an error callback, a printer reported before the error is still
            // published.
            if (dp != null)
            {
                this.Log().Debug($"Found USB: {dp.Address}");
                MessageBus.Current.SendMessage(new DiscoveredPrinterInfoViewModel(dp.GetConnectionType(), dp.Address, dp.DiscoveryDataMap));
            }
        }

        // Wraps FindPrinters in a task that yields every candidate with a known connection type
        // once discovery finishes. It yields null after an error, and has already published that
        // error on the MessageBus. HandleNfc depends on null meaning "already reported".
        public Task<IEnumerable<PrinterDiscoveryRequestPacket>> TryBroadcastingNfc(string nfcData)
        {
            var tcs = new TaskCompletionSource<IEnumerable<PrinterDiscoveryRequestPacket>>();
            // The same list object is returned by the task and filled by the found-printer
            // callback.
            var printers = new List<PrinterDiscoveryRequestPacket>();

            try
            {
                var preferredDiscoveryHandler = new DeviceDiscoveryHandler
                                                (
                                                    preferredPrinter =>
                                                    {
                                                        // Printers whose connection type cannot be
                                                        // determined are dropped, so they are never tried.
                                                        var conType = preferredPrinter.GetConnectionType();
                                                        if (conType != ConnectionType.NotSet)
                                                            printers.Add(new PrinterDiscoveryRequestPacket(preferredPrinter.Address, conType));
                                                    },
                                                    () =>
                                                    {
                                                        // Completes with whatever was collected. If
                                                        // FindPrinters found no address at all, this is an
                                                        // empty list.
                                                        tcs.TrySetResult(printers);
                                                    },
                                                    message =>
                                                    {
                                                        MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(message), "TryBroadcastingNfc", "MainActivity"));
                                                        // The error result is null, so HandleNfc returns
                                                        // without adding a second message.
                                                        tcs.TrySetResult(null);
                                                    }
                                                );

                // FindPrinters is async, so its exceptions, such as the unsupported-URL
                // DiscoveryException, surface as a faulted task. This continuation turns that into
                // a published error and a null result.
                FindPrinters(nfcData, preferredDiscoveryHandler, this)
                    .ContinueWith
                    (
                        t =>
                        {
                            MessageBus.Current.SendMessage(new GeneralException(t.Exception?.GetBaseException(), "TryBroadcastingNfc", "MainActivity"));
                            tcs.TrySetResult(null);
                        },
                        TaskContinuationOptions.OnlyOnFaulted
                    );
            }
            catch (Exception e)
            {
                // Covers exceptions thrown while the handler is being set up, before a task exists
                // to carry them.
                MessageBus.Current.SendMessage(new GeneralException(e, "TryBroadcastingNfc", "MainActivity"));
                tcs.TrySetResult(null);
            }
            // The task completes only through the callbacks or the fault paths above. It stays
            // pending until one of them runs.
            return tcs.Task;
        }

        // Reads the tag URL's address variables and reports each usable address to the handler as
        // a discovered printer. It ends by starting network discovery or by calling
        // DiscoveryFinished. Bluetooth candidates are reported synchronously, before any network
        // search begins.
        public async Task FindPrinters(string url, DiscoveryHandler discoveryHandler, Context context)
        {
            const string printStationConnectionPrefix = "printer-vendor.example/apps/r/nfc?";

            // Any text without the prefix, including other links the intent filters accept, faults
            // the returned task.
            if (!url.Contains(printStationConnectionPrefix))
            {
                throw new DiscoveryException("Unsupported URL format");
            }

            var urlParser = new ZebraUrlParser();
            // The variables are looked up by name below: mB for Bluetooth Classic, mBL for BLE, mW
            // for wireless and mE for Ethernet.
            var variables = urlParser.GetVariables(url);

            var btClassicVariable = "mB";
            var btLeVariable = "mBL";
            var wirelessVariable = "mW";
            var ethernetVariable = "mE";

            // GetAddress yields null for a missing variable or the not-present marker, and the
            // upper-case value otherwise.
            var bluetoothClassicAddress = GetAddress(variables, btClassicVariable);
            var bluetoothLeAddress = GetAddress(variables, btLeVariable);
            var wirelessAddress = GetAddress(variables, wirelessVariable);
            var ethernetAddress = GetAddress(variables, ethernetVariable);

            // Classic takes precedence. When mB is usable, mBL is not looked up by address at all,
            // and only the else branch uses it. If Bluetooth cannot be enabled, or the address
            // fails validation, no Bluetooth candidate is reported and nothing signals it.
            if (bluetoothClassicAddress != null)
            {
                var isBTEnabled = await BluetoothHelpers.EnableBluetooth(this);
                if (isBTEnabled)
                {
                    this.Log().Debug($"[nfc] BT address found {bluetoothClassicAddress}");
                    var bluetoothManager = context.GetSystemService(Context.BluetoothService) as BluetoothManager;
                    var adapter = bluetoothManager.Adapter;

                    // Check that this is really a bluetooth address (validate the BT mac address)
                    if (adapter != null && BluetoothAdapter.CheckBluetoothAddress(FormatBluetoothAddress(bluetoothClassicAddress)))
                    {
                        // get bluetooth printer by address. format of address AA:BB:CC:DD:EE:FF
                        var bluetoothPrinter = adapter.GetRemoteDevice(FormatBluetoothAddress(bluetoothClassicAddress));
                        // Reports the device under its adapter-formatted address with the name the
                        // adapter gives it.
                        discoveryHandler.FoundPrinter(new DiscoveredPrinterBluetooth(bluetoothPrinter.Address, bluetoothPrinter.Name));

                        // If the QR Code only has one option in it, BTLE may not actually exist on the printer. So append a BTLE connection option anyway for 2nd / 3rd methods
                        if (bluetoothLeAddress == null)
                        {
                            // Adds BLE on the same address as a fallback candidate, placed after
                            // Classic by the ordering in HandleNfc.
                            discoveryHandler.FoundPrinter(new DiscoveredPrinterBluetoothLe(bluetoothPrinter.Address, bluetoothPrinter.Name, context));
                        }
                    }
                }
            }
            else if (bluetoothLeAddress != null)
            {
                var isBTEnabled = await BluetoothHelpers.EnableBluetooth(this);
                if (isBTEnabled)
                {
                    this.Log().Debug($"[nfc] BTLE address found {bluetoothLeAddress}");
                    var bluetoothManager = context.GetSystemService(Context.BluetoothService) as BluetoothManager;
                    var adapter = bluetoothManager.Adapter;

                    // Check that this is really a bluetooth address (validate the BT mac address)
                    if (adapter != null && BluetoothAdapter.CheckBluetoothAddress(FormatBluetoothAddress(bluetoothLeAddress)))
                    {
                        // get bluetooth printer by address. format of address AA:BB:CC:DD:EE:FF
                        var bluetoothPrinter = adapter.GetRemoteDevice(FormatBluetoothAddress(bluetoothLeAddress));
                        // Reached only when the URL has a BLE address and no usable Classic one.
                        discoveryHandler.FoundPrinter(new DiscoveredPrinterBluetoothLe(bluetoothPrinter.Address, bluetoothPrinter.Name, context));
                    }
                }
            }

            // Wireless and Ethernet addresses go into one list, so a single network discovery
            // covers both.
            var list = new List<string>();
            if (wirelessAddress != null)
            {
                this.Log().Debug($"[nfc] Wireless address found {wirelessAddress}");
                list.Add(wirelessAddress);
            }

            if (ethernetAddress != null)
            {
                this.Log().Debug($"[nfc] Ethernet address found {ethernetAddress}");
                list.Add(ethernetAddress);
            }
            
            if (list.Count > 0)
            {
                // PrinterDiscoveryHandler receives the addresses and the caller's handler.
                // Completion of the caller's task then depends on it forwarding DiscoveryFinished
                // or an error.
                NetworkDiscoverer.FindPrinters(new PrinterDiscoveryHandler(list, discoveryHandler));
            }
            else
                discoveryHandler.DiscoveryFinished();
        }

        // Only a 12-character value is reformatted. For example, "A1B2C3D4E5F6" becomes
        // "A1:B2:C3:D4:E5:F6". Any other length, such as an already colon-separated 17-character
        // address, is returned unchanged.
        private static string FormatBluetoothAddress(string bluetoothAddress)
        {
            // if only 12 chars (i.e. a mac address (AABBCCDDEEFF)), format this correctly
            if (bluetoothAddress.Length == 12)
                return bluetoothAddress.Substring(0, 2) + ":" + bluetoothAddress.Substring(2, 2) + ":" + bluetoothAddress.Substring(4, 2)
                       + ":" + bluetoothAddress.Substring(6, 2) + ":" + bluetoothAddress.Substring(8, 2) + ":" + bluetoothAddress.Substring(10);

            return bluetoothAddress;
        }

        // Returns null when the key is absent or its value equals INTERFACE_NOT_PRESENT. Otherwise
        // it returns the value in upper case, for example "a1b2c3d4e5f6" becomes "A1B2C3D4E5F6",
        // which FormatBluetoothAddress can then split.
        private static string GetAddress(Dictionary<string, string> variables, string key)
        {
            string res = null;
            if (variables.ContainsKey(key))
            {
                var val = variables[key];
                if (!val.Equals(INTERFACE_NOT_PRESENT))
                {
                    // Upper-casing matches the form the Bluetooth adapter checks and reports, and
                    // is applied to network addresses as well.
                    res = val.ToUpper();
                }
            }
            return res;
        }

        #endregion
    }
}
