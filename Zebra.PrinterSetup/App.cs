using System.Reactive.Linq;
using JalmeTra.BigBang.XamForms;
using JalmeTra.BigBang.XamForms.PopUp;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Zebra.PrinterSetup.Services;
using Zebra.PrinterSetup.UserInterface.Pages;
using Zebra.PrinterSetup.Values;
using Zebra.PrinterSetup.ViewModels;
using static Zebra.PrinterSetup.Values.MessageBusKeys;

namespace Zebra.PrinterSetup;

/// <summary>
/// The Forms application: registers the shared services and view models, shows the current printer on its
/// main page and shows the errors the platform code reports on the MessageBus as alerts there.
/// </summary>
public class App : ApplicationBase
{
    public App()
    {
        var printerManagement = new PrinterManagementViewModel();
        Locator.CurrentMutable.RegisterConstant(new DeviceManagementViewModel());
        Locator.CurrentMutable.RegisterConstant(printerManagement);
        Locator.CurrentMutable.RegisterConstant(new DeviceDiscoveryManager());
        Locator.CurrentMutable.RegisterConstant(new LoadingNotification());

        MainPage = new MainPage(printerManagement);

        // MessageBus is app-wide, so only the running App shows alerts (an earlier one may still listen).
        var bus = MessageBus.Current;
        bus.Listen<GeneralException>().Where(_ => Current == this)
           .Subscribe(e => ShowAlert(Strings.title_error, e.Exception?.Message));
        bus.Listen<ExceptionInformationViewModel>().Where(_ => Current == this)
           .Subscribe(e => ShowAlert(e.Header ?? Strings.title_error, e.Exception?.Message));
        bus.Listen<string>(MultipleUsbDevicesConnected).Where(_ => Current == this)
           .Subscribe(deviceName => ShowAlert(Strings.title_multiple_usb_devices, string.Format(Strings.MultipleUsbDevicesConnected_Message, deviceName)));
    }

    private void ShowAlert(string title, string message) =>
        Device.BeginInvokeOnMainThread(() => MainPage.DisplayAlert(title, message, Strings.dismiss));
}
