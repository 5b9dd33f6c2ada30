using ReactiveUI;
using Splat;
using Zebra.Sdk.Printer.Discovery;

namespace Zebra.PrinterSetup.Services;

/// <summary>
/// Keeps the printers each discovery reports, by connection type, until the next reset.
/// </summary>
public class DeviceDiscoveryManager : IEnableLogger
{
    private readonly Dictionary<ConnectionType, List<DiscoveredPrinter>> _devices = new();

    /// <summary>
    /// A copy of what has been found so far.
    /// </summary>
    public Dictionary<ConnectionType, List<DiscoveredPrinter>> DiscoveredDevices
    {
        get
        {
            lock (_devices)
                return _devices.ToDictionary(x => x.Key, x => x.Value.ToList());
        }
    }

    public void ResetDiscoveryDevices()
    {
        lock (_devices)
            _devices.Clear();
    }

    /// <summary>
    /// Returns a handler for one discovery of the given type; the printers it reports are kept under that type
    /// and its error is reported on the MessageBus.
    /// </summary>
    public DeviceDiscoveryHandler AddDiscoveryDevice(ConnectionType connectionType)
    {
        // The handler keeps its own list, so a printer reported after a reset (or a newer discovery of the
        // type) does not land in the newer results.
        var found = new List<DiscoveredPrinter>();
        lock (_devices)
            _devices[connectionType] = found;

        return new DeviceDiscoveryHandler
        (
            printer =>
            {
                lock (_devices)
                    found.Add(printer);
            },
            () => this.Log().Debug($"Discovery finished: {connectionType}"),
            message => MessageBus.Current.SendMessage(new GeneralException(new DiscoveryException(message), nameof(AddDiscoveryDevice), nameof(DeviceDiscoveryManager)))
        );
    }
}
