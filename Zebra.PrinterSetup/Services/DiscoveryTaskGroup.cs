namespace Zebra.PrinterSetup.Services;

/// <summary>
/// One discovery to run: the connection type it looks on and the task that runs it.
/// </summary>
public class DiscoveryTaskGroup
{
    public ConnectionType ConnectionType { get; set; }
    public Func<CancellationToken, Task> DiscoveryTask { get; set; }
}
