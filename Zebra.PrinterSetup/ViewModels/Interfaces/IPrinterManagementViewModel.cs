/*
 * Contract that MainPage binds to; CurrentPrinterInfo is null when there is no printer.
 */
namespace Zebra.PrinterSetup.ViewModels.Interfaces;

public interface IPrinterManagementViewModel
{
    DiscoveredPrinterInfoViewModel CurrentPrinterInfo { get; }
}
