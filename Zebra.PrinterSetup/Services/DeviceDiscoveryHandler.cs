using Zebra.Sdk.Printer.Discovery;

namespace Zebra.PrinterSetup.Services;

/// <summary>
/// Passes a discoverer's callbacks to the given actions. Complete gets true after the finished callback and
/// false after the error callback, so a caller can await the end of one discovery.
/// </summary>
public class DeviceDiscoveryHandler : DiscoveryHandler
{
    private readonly Action<DiscoveredPrinter> _found;
    private readonly Action _finished;
    private readonly Action<string> _error;

    public DeviceDiscoveryHandler(Action<DiscoveredPrinter> found, Action finished, Action<string> error)
    {
        _found = found;
        _finished = finished;
        _error = error;
    }

    public TaskCompletionSource<bool> Complete { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void FoundPrinter(DiscoveredPrinter printer) => _found?.Invoke(printer);

    public void DiscoveryFinished()
    {
        try
        {
            _finished?.Invoke();
        }
        finally
        {
            Complete.TrySetResult(true);
        }
    }

    public void DiscoveryError(string message)
    {
        try
        {
            _error?.Invoke(message);
        }
        finally
        {
            Complete.TrySetResult(false);
        }
    }
}
