using Zebra.Sdk.Comm;

namespace Zebra.PrinterSetup.Interfaces;

/// <summary>
/// A connection that wraps the printer's connection (set with SetNewConnection) and, for Bluetooth, keeps the
/// link open for a while after Close so a quick reopen reuses it.
/// </summary>
public interface IConnectionDecorator : Connection
{
    Connection GetSettingsConnection(bool isDiagnosticModeEnabled = false);
    bool HasSecondaryChannel();
    bool HasConnection();
    void SetNewConnection(Connection c);
    void CloseImmediately();
}
