using System.Text;
using System.Text.RegularExpressions;
using Splat;
using Zebra.Sdk.Comm;

namespace Zebra.PrinterSetup.Services;

/// <summary>
/// Asks a printer at a known address directly, for when discovery did not report it.
/// </summary>
public static class DiscoveryUtility
{
    private const int InitialResponseTimeout = 3000;
    private const int ResponseCompletionTimeout = 500;

    // Discovery data key and the printer setting it is read from.
    private static readonly (string Key, string Setting)[] PacketSettings =
    {
        ("SERIAL_NUMBER", "device.unique_id"),
        ("FRIENDLY_NAME", "device.friendly_name"),
        ("PRODUCT_NAME", "device.product_name"),
        ("FIRMWARE_VER", "appl.name"),
        ("HARDWARE_ADDRESS", "wlan.mac_addr"),
    };

    /// <summary>
    /// Reads the printer's discovery data (serial number, names, firmware, MAC) with getvar over a
    /// connection to the address, plus ADDRESS (and PORT_NUMBER for "host:port"). Null when the printer
    /// cannot be reached or answers none of them.
    /// </summary>
    public static async Task<Dictionary<string, string>> GetPacketForAddress(ConnectionType connectionType, string address, IFullLogger log)
    {
        Connection connection = null;
        try
        {
            connection = await BuildConnection(connectionType, address).ConfigureAwait(false);
            if (connection == null)
                return null;

            connection.Open();
            var query = string.Concat(PacketSettings.Select(s => $"! U1 getvar \"{s.Setting}\"\r\n"));
            var response = connection.SendAndWaitForResponse(Encoding.UTF8.GetBytes(query), InitialResponseTimeout, ResponseCompletionTimeout, null);
            // The printer answers each getvar with its value in quotes, in the order asked.
            var values = Regex.Matches(Encoding.UTF8.GetString(response ?? Array.Empty<byte>()), "\"([^\"]*)\"")
                              .Select(m => m.Groups[1].Value).ToList();
            if (values.Count == 0)
                return null;

            var packet = new Dictionary<string, string>();
            for (var i = 0; i < PacketSettings.Length && i < values.Count; i++)
            {
                // "?" is the printer's answer for a setting it does not have.
                if (values[i].Length > 0 && values[i] != "?")
                    packet[PacketSettings[i].Key] = values[i];
            }

            var parts = address.Split(':');
            if (IsNetwork(connectionType) && parts.Length == 2)
            {
                packet["ADDRESS"] = parts[0];
                packet["PORT_NUMBER"] = parts[1];
            }
            else
            {
                packet["ADDRESS"] = address;
            }

            return packet;
        }
        catch (Exception e)
        {
            log.Debug($"[discovery] no packet from {connectionType} {address}: {e.Message}");
            return null;
        }
        finally
        {
            Close(connection);
        }
    }

    /// <summary>
    /// True when a connection to the address opens.
    /// </summary>
    public static async Task<bool> PrinterIsResponsive(ConnectionType connectionType, string address, IFullLogger log)
    {
        Connection connection = null;
        try
        {
            connection = await BuildConnection(connectionType, address).ConfigureAwait(false);
            connection?.Open();
            return connection?.Connected == true;
        }
        catch (Exception e)
        {
            log.Debug($"[discovery] {connectionType} {address} not responsive: {e.Message}");
            return false;
        }
        finally
        {
            Close(connection);
        }
    }

    private static bool IsNetwork(ConnectionType connectionType) =>
        connectionType is ConnectionType.TCP or ConnectionType.UDP or ConnectionType.Network;

    // Network addresses are built by the SDK's ConnectionBuilder; the other types need the platform's
    // connections, which the registered IDeviceDiscoverer builds.
    private static Task<Connection> BuildConnection(ConnectionType connectionType, string address) =>
        IsNetwork(connectionType)
            ? Task.Run(() => ConnectionBuilder.Build(address))
            : Locator.Current.GetService<IDeviceDiscoverer>().BuildConnection(connectionType, address);

    private static void Close(Connection connection)
    {
        try
        {
            connection?.Close();
        }
        catch (ConnectionException)
        {
        }
    }
}
