using ReactiveUI;
using Zebra.PrinterSetup.Services;

namespace Zebra.PrinterSetup.ViewModels;

/// <summary>
/// A found printer as the app reports it: how it is reached, its address and its discovery data.
/// </summary>
public class DiscoveredPrinterInfoViewModel : ReactiveObject
{
    public DiscoveredPrinterInfoViewModel(ConnectionType connectionType, string address, Dictionary<string, string> discoveryDataMap)
    {
        ConnectionType = connectionType;
        Address = address;
        DiscoveryDataMap = discoveryDataMap;
    }

    public ConnectionType ConnectionType { get; }
    public string Address { get; }
    public Dictionary<string, string> DiscoveryDataMap { get; }

    public override string ToString() =>
        DiscoveryDataMap != null && DiscoveryDataMap.TryGetValue("FRIENDLY_NAME", out var name) && !string.IsNullOrEmpty(name)
            ? $"{name} ({ConnectionType} {Address})"
            : $"{ConnectionType} {Address}";
}
