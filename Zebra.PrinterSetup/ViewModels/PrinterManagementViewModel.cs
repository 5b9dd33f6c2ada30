using System.Reactive.Linq;
using ReactiveUI;
using Zebra.PrinterSetup.ViewModels.Interfaces;
using static Zebra.PrinterSetup.Values.MessageBusKeys;

namespace Zebra.PrinterSetup.ViewModels;

/// <summary>
/// Keeps the printer last found (over USB, or by NFC tap-to-pair) as the current printer, and clears it when
/// that USB device is unplugged.
/// </summary>
public class PrinterManagementViewModel : ReactiveObject, IPrinterManagementViewModel
{
    private readonly object _gate = new();
    private DiscoveredPrinterInfoViewModel _currentPrinterInfo;

    public PrinterManagementViewModel()
    {
        // USB sends under the UsbPrinterConnected contract; the NFC path and the attached receiver send
        // without one.
        MessageBus.Current.Listen<DiscoveredPrinterInfoViewModel>()
                  .Merge(MessageBus.Current.Listen<DiscoveredPrinterInfoViewModel>(UsbPrinterConnected))
                  .Subscribe(printer => { lock (_gate) CurrentPrinterInfo = printer; });

        // The detached receiver sends the device name; only the printer with that address is cleared. Messages
        // come on the senders' threads, so the check and the clear are one step.
        MessageBus.Current.Listen<string>(UsbPrinterDisconnected)
                  .Subscribe(deviceName => { lock (_gate) if (CurrentPrinterInfo?.Address == deviceName) CurrentPrinterInfo = null; });
    }

    public DiscoveredPrinterInfoViewModel CurrentPrinterInfo
    {
        get => _currentPrinterInfo;
        private set => this.RaiseAndSetIfChanged(ref _currentPrinterInfo, value);
    }
}
