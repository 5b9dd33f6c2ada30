namespace Zebra.PrinterSetup.Services;

/// <summary>
/// An error sent on the MessageBus, with where it was caught; the app shows it as an alert.
/// </summary>
public class GeneralException
{
    public GeneralException(Exception exception, string method, string className)
    {
        Exception = exception;
        Method = method;
        ClassName = className;
    }

    public Exception Exception { get; }
    public string Method { get; }
    public string ClassName { get; }
}
