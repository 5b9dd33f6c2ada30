using Zebra.PrinterSetup.Services;

namespace Zebra.PrinterSetup.Extensions;

public static class ValueExtensions
{
    /// <summary>
    /// For logs: 1.5 s gives "1.5 seconds".
    /// </summary>
    public static string ToSecondsDisplay(this TimeSpan timeSpan) => $"{timeSpan.TotalSeconds:0.##} seconds";

    public static bool IsBluetoothType(this ConnectionType connectionType) =>
        connectionType is ConnectionType.Bluetooth or ConnectionType.BluetoothLE;

    /// <summary>
    /// The value under the key, or null when the key is missing.
    /// </summary>
    public static string TryGetValueAsString(this IDictionary<string, string> dictionary, string key) =>
        dictionary.TryGetValue(key, out var value) ? value : null;
}
