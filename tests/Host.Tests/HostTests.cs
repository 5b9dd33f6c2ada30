/*
 * Drives the app through a Scene and the static Phone. Each test launches it, feeds scene commands
 * such as plug, tap, back or answer, and waits for the lines the phone prints, which the
 * constructor routes into output. WaitFor consumes that list in order through the shared seen
 * cursor, so expected lines must be awaited in the order they are printed. CurrentPrinter and Idle
 * poll view models from the locator instead of reading output. Parallel runs are disabled for the
 * assembly because Phone state is static and shared by every test.
 */
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.Scene;
using Host;
using Splat;
using Xunit;
using Zebra.PrinterSetup.Droid;
using Zebra.PrinterSetup.Droid.Services;
using Zebra.PrinterSetup.Interfaces;
using Zebra.PrinterSetup.Values;
using Zebra.PrinterSetup.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Host.Tests;

// The app run from the host: each test sets the scene, feeds the host's lines and reads what the phone prints.
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// Base of the tag URLs; tests append query parameters such as mB and mW to it.
    /// </summary>
    const string Url = "http://printer-vendor.example/apps/r/nfc?";
    /// <summary>
    /// Every printed line, in arrival order; lines can come from other threads, so every read and
    /// write takes its lock.
    /// </summary>
    readonly List<string> output = new();
    readonly Scene scene = new();
    /// <summary>
    /// Index of the first line WaitFor has not yet scanned; it only moves forward within a test.
    /// </summary>
    int seen;

    public HostTests()
    {
        Phone.Output = line => { lock (output) output.Add(line); };
        // Kept off so a tap goes straight to the search; xUnit builds a new instance per test, so
        // only the NFC test that sets it true sees the limited-pairing dialog.
        Settings.ShouldShowLimitedPairingDialog = false;
    }

    public void Dispose() => scene.Dispose();

    /// <summary>
    /// Prefixes each short name, so Grant("BLUETOOTH_SCAN") adds android.permission.BLUETOOTH_SCAN
    /// before the app can ask for it.
    /// </summary>
    void Grant(params string[] permissions) => Phone.GrantedPermissions.UnionWith(permissions.Select(p => "android.permission." + p));

    // Waits for the next printed line (after the last one waited for) that contains text.
    string WaitFor(string text, int seconds = 30)
    {
        // Polls every 50 ms until the deadline, scanning only lines after seen; returning
        // output[seen++] steps past the match so the same line cannot satisfy the next call.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50))
            lock (output)
                for (; seen < output.Count; seen++)
                    if (output[seen].Contains(text))
                        return output[seen++];
        // The failure lists all output, including lines already consumed, to show what was printed
        // instead.
        lock (output) throw new Xunit.Sdk.XunitException($"'{text}' not shown:\n" + string.Join("\n", output));
    }

    static string CurrentPrinter(string expected, int seconds = 30)
    {
        var vm = Locator.Current.GetService<PrinterManagementViewModel>();
        // Loops until the address equals expected or time runs out, then returns whatever address
        // is held so Assert.Equal reports the real one; with seconds 0 the deadline has already
        // passed and the address is read without waiting.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); vm.CurrentPrinterInfo?.Address != expected && DateTime.UtcNow < end;)
            Thread.Sleep(50);
        return vm.CurrentPrinterInfo?.Address;
    }

    static void Idle()
    {
        // Each pass asserts the 30 s deadline, so a connection attempt that never ends fails the
        // test instead of hanging.
        for (var end = DateTime.UtcNow.AddSeconds(30); Locator.Current.GetService<DeviceManagementViewModel>().IsAttemptingConnection; Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end, "The app is still attempting a connection.");
    }

    [Fact]
    public void A1_Launch_RegistersAndAsksPermissions()
    {
        // No permission is granted first, so launch opens with the location prompt.
        scene.Launch();
        WaitFor("Permission: Allow com.zebra.printersetup to use ACCESS_COARSE_LOCATION");
        scene.Run("answer Deny");
        scene.Run("screen");
        // After the denial the main page still shows, with no printer.
        WaitFor(Strings.MainPage_NoPrinter);
        Assert.NotNull(Locator.Current.GetService<IToggleUsb>());
        // Launch leaves the UsbDetect component enabled.
        Assert.Equal(ComponentEnabledState.Enabled, Phone.PackageManager.GetComponentEnabledSetting(new ComponentName("com.zebra.printersetup", "com.zebra.printersetup.UsbDetect")));
        // Exactly one receiver for each of the three actions, so launch registers each once.
        Assert.Equal(1, Phone.RegisteredReceivers(ConnectionManager.ActionUsbPermission));
        Assert.Equal(1, Phone.RegisteredReceivers(UsbManager.ActionUsbDeviceAttached));
        Assert.Equal(1, Phone.RegisteredReceivers(UsbManager.ActionUsbDeviceDetached));

        Phone.Launch<MainActivity>(); // started again after the denial: the rationale comes first
        WaitFor(Strings.Alert_PermissionRequired);
    }

    [Fact]
    public void A1_SecondResume_RegistersOnce()
    {
        scene.Launch();
        // Pausing removes the detach receiver, as the count of 0 shows.
        scene.Run("pause");
        Assert.Equal(0, Phone.RegisteredReceivers(UsbManager.ActionUsbDeviceDetached));
        // Further resume, pause, resume leaves exactly one registration, so resumes do not stack
        // receivers.
        foreach (var line in new[] { "resume", "pause", "resume" })
            scene.Run(line);
        Assert.Equal(1, Phone.RegisteredReceivers(UsbManager.ActionUsbDeviceDetached));
    }

    [Fact]
    public void A2_UsbPlugged_LaunchesTheAppForThePrinterOnly()
    {
        // Granting location beforehand skips the prompt, so the plug leads straight to the USB
        // connect popup.
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch("plug");
        WaitFor($"[Popup] {Strings.title_searching_for_printer} | {Strings.Connectivity_ConnectingUSB}");
        Assert.Equal(Scene.PrinterUsb, CurrentPrinter(Scene.PrinterUsb));
        Idle();
        // Back from the app returns to the home screen.
        scene.Run("back");
        WaitFor("[Home]");
        Phone.Usb.Plug("/dev/bus/usb/001/009", 1, "", 0, vendorId: 0x1234); // a keyboard: not in the app's device filter
        Phone.Usb.Unplug("/dev/bus/usb/001/009");
        Assert.Null(Phone.Current); // no UsbActivity started, so no MainActivity and no popup
    }

    [Fact]
    public void A2_TwoVendorDevices_ReportMultipleUsbDevices()
    {
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch();
        // The first device connects and its popup closes; the later plug then finds two vendor
        // devices and reports that.
        scene.Run("plug second");
        WaitFor("[Popup closed]");
        Idle();
        scene.Run("plug");
        WaitFor(Strings.title_multiple_usb_devices);
    }

    [Fact]
    public void A2_AttachIntentWithoutDevice_DoesNothing()
    {
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch();
        // An attach intent without the ExtraDevice extra, delivered straight to UsbActivity.
        Phone.Deliver(new Intent(UsbManager.ActionUsbDeviceAttached).SetComponent(new ComponentName("com.zebra.printersetup", "com.zebra.printersetup.UsbActivity")));
        WaitFor("IsAttemptingConnection = False");
        Idle();
        // Scans every line printed during the test: neither a popup nor a dialog may have
        // appeared.
        lock (output) Assert.DoesNotContain(output, l => l.StartsWith("[Popup]") || l.StartsWith("[Dialog]"));
    }

    [Fact]
    public void A2_PrinterGoneBeforeItIsFound_ClosesThePopupAndSaysNotFound()
    {
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch();
        scene.Run("plug");
        WaitFor("[Popup closed]");
        Idle();
        // Keeps the device object from before the unplug, to deliver it after the printer is gone.
        var device = ((UsbManager)Phone.Current.GetSystemService(Context.UsbService)).DeviceList[Scene.PrinterUsb];
        scene.Run("unplug");
        // The attach now names a device that is no longer plugged, so the search fails: the popup
        // closes, then the not-found dialog shows.
        Phone.Deliver(new Intent(UsbManager.ActionUsbDeviceAttached).PutExtra(UsbManager.ExtraDevice, device)
                          .SetComponent(new ComponentName("com.zebra.printersetup", "com.zebra.printersetup.UsbActivity")));
        WaitFor("[Popup closed]");
        WaitFor($"[Dialog] {Strings.title_printer_not_found}: {Strings.DeviceManagement_CheckYourSettings}");
    }

    [Fact]
    public void A3_UsbUnplugged_ClearsThePrinter()
    {
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch();
        scene.Run("plug");
        WaitFor("[Popup closed]");
        Assert.Equal(Scene.PrinterUsb, CurrentPrinter(Scene.PrinterUsb));
        Idle(); // a detach while a connection is attempted is dropped
        scene.Run("unplug");
        WaitFor("USB device detached: " + Scene.PrinterUsb);
        // Passing null makes CurrentPrinter wait until the address is cleared.
        Assert.Null(CurrentPrinter(null));
    }

    [Fact]
    public void A4_NfcTap_FindsThePrinterOverBluetooth()
    {
        // Turned on for this test only, so the tap shows the limited-pairing dialog first.
        Settings.ShouldShowLimitedPairingDialog = true;
        Grant("ACCESS_COARSE_LOCATION", "BLUETOOTH_SCAN", "BLUETOOTH_CONNECT");
        scene.Launch();
        // The mB value 001122334455 becomes the printer address 00:11:22:33:44:55 asserted below.
        scene.Run($"tap {Url}mB=001122334455&mW=001122334456");
        WaitFor("Limited pairing mode");
        scene.Run("answer OK");
        WaitFor($"[Popup] {Strings.title_searching_for_printer} | {Strings.Connectivity_LookingForTapToPair}");
        Assert.Equal("00:11:22:33:44:55", CurrentPrinter("00:11:22:33:44:55"));
    }

    [Theory]
    [InlineData("open http://other.example/apps/r/nfc?mB=001122334455", "Unsupported URL format")]
    [InlineData("tap " + Url + "mB=000000000000", Strings.Exception_UnableToFindAddress)]
    public void A4_BadTag_ShowsTheErrorAlert(string line, string message)
    {
        // A USB printer is connected first, so each bad tag must leave it current.
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch();
        scene.Run("plug");
        WaitFor("[Popup closed]");
        Idle();
        scene.Run(line);
        WaitFor(message);
        // Seconds 0 reads the address at once: the error did not replace the USB printer.
        Assert.Equal(Scene.PrinterUsb, CurrentPrinter(Scene.PrinterUsb, 0));
    }

    [Fact]
    public void A4_BluetoothRefused_ShowsTheErrorAlert()
    {
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch();
        // With Bluetooth off the tap asks to enable it; denying ends the search with the
        // unable-to-find-address error.
        scene.Run("bluetooth off");
        scene.Run($"tap {Url}mB=001122334455");
        WaitFor(Strings.BluetoothHelpers_BluetoothNeeded);
        scene.Run("answer " + Strings.BluetoothHelpers_Deny);
        WaitFor(Strings.Exception_UnableToFindAddress);
    }

    [Fact]
    public void A5_UsbListenerToggleAndBack()
    {
        Grant("ACCESS_COARSE_LOCATION");
        // Launched directly rather than through the scene, to call the activity's members.
        var activity = Phone.Launch<MainActivity>();
        var usbDetect = new ComponentName("com.zebra.printersetup", "com.zebra.printersetup.UsbDetect");
        // Disabling and enabling the listener flip the UsbDetect component state read back from
        // the package manager.
        Phone.RunOnMain(activity.DisableUsbListener);
        Assert.Equal(ComponentEnabledState.Disabled, Phone.PackageManager.GetComponentEnabledSetting(usbDetect));
        Phone.RunOnMain(activity.EnableUsbListener);
        Assert.Equal(ComponentEnabledState.Enabled, Phone.PackageManager.GetComponentEnabledSetting(usbDetect));
        // An activity result carrying the NativeMedia request code must reach
        // NativeMedia.Platform, which records it as LastResult.
        Phone.SendActivityResult(NativeMedia.Platform.RequestCode, Android.App.Result.Ok, null);
        Assert.Equal(Android.App.Result.Ok, NativeMedia.Platform.LastResult?.Result);
        scene.Run("back");
        WaitFor("[Home]");
        // Back from MainActivity leaves no current activity.
        Assert.Null(Phone.Current);
    }

    [Fact]
    public void A5_BackWithPopupOpen_ClosesThePopupFirst()
    {
        Grant("ACCESS_COARSE_LOCATION");
        scene.Launch();
        // Only location is granted, so the tap opens the search popup while another prompt is
        // still pending.
        scene.Run($"tap {Url}mB=001122334455");
        WaitFor("[Popup] " + Strings.title_searching_for_printer);
        // Back while the popup is open closes the popup and leaves MainActivity current.
        scene.Run("back");
        WaitFor("[Popup closed]");
        Assert.IsType<MainActivity>(Phone.Current);
        // Denying the pending prompt then ends the search with the unable-to-find-address error.
        scene.Run("answer Deny");
        WaitFor(Strings.Exception_UnableToFindAddress);
    }
}
