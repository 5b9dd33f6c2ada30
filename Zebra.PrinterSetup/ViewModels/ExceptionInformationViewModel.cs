using ReactiveUI;

namespace Zebra.PrinterSetup.ViewModels;

/// <summary>
/// An error to show the user, with a header; sent on the MessageBus and shown as an alert.
/// </summary>
public class ExceptionInformationViewModel : ReactiveObject
{
    public ExceptionInformationViewModel(Exception exception, string method, string className)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
    public string Header { get; set; }
}
