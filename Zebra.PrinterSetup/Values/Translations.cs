/*
 * Maps a connection type to a display name; the three network types share one name, and NotSet,
 * Unknown and any other value get the default text.
 */
using Zebra.PrinterSetup.Services;

namespace Zebra.PrinterSetup.Values;

public static class Translations
{
    /// <summary>
    /// The user-facing name of a connection type.
    /// </summary>
    public static string Translate(ConnectionType connectionType) => connectionType switch
    {
        ConnectionType.USB => "USB",
        ConnectionType.Bluetooth => "Bluetooth",
        ConnectionType.BluetoothLE => "Bluetooth LE",
        ConnectionType.Network or ConnectionType.TCP or ConnectionType.UDP => "Wi-Fi / Ethernet",
        _ => "unknown connection"
    };
}
