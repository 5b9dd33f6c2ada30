/*
 * Builds the app's page in code and binds one label to CurrentPrinterInfo, so that label shows the
 * current printer or a "none" text.
 */
using Xamarin.Forms;
using Zebra.PrinterSetup.Values;
using Zebra.PrinterSetup.ViewModels.Interfaces;

namespace Zebra.PrinterSetup.UserInterface.Pages;

/// <summary>
/// The app's page: its title and the current printer.
/// </summary>
public class MainPage : ContentPage
{
    public MainPage(IPrinterManagementViewModel viewModel)
    {
        Title = Strings.MainPage_Title;
        BindingContext = viewModel;

        var currentPrinter = new Label();
        // The StringFormat passes the printer through its ToString, so FRIENDLY_NAME "P1" over USB
        // at "dev1" shows "Current printer: P1 (USB dev1)", and a null printer shows
        // MainPage_NoPrinter.
        currentPrinter.SetBinding(Label.TextProperty, new Binding(nameof(IPrinterManagementViewModel.CurrentPrinterInfo),
            stringFormat: Strings.MainPage_CurrentPrinter) { TargetNullValue = Strings.MainPage_NoPrinter });

        Content = new StackLayout { Children = { new Label { Text = Strings.MainPage_Title }, currentPrinter } };
    }
}
