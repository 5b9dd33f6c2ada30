namespace Zebra.PrinterSetup.Services;

/// <summary>
/// An error sent on the MessageBus; the app shows it as an alert.
/// </summary>
public class GeneralException
{
    public GeneralException(Exception exception, string method, string className)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
