using ReactiveUI;
using Splat;

namespace Zebra.PrinterSetup.ViewModels;

/// <summary>
/// Whether a USB or NFC connection attempt is under way, so a second one does not start meanwhile.
/// </summary>
public class DeviceManagementViewModel : ReactiveObject, IEnableLogger
{
    private bool _isAttemptingConnection;

    public bool IsAttemptingConnection
    {
        get => _isAttemptingConnection;
        private set => this.RaiseAndSetIfChanged(ref _isAttemptingConnection, value);
    }

    public void SetIsAttemptingConnection(bool value, string caller)
    {
        this.Log().Debug($"IsAttemptingConnection = {value} ({caller})");
        IsAttemptingConnection = value;
    }
}
