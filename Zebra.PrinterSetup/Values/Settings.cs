namespace Zebra.PrinterSetup.Values;

public static class Settings
{
    /// <summary>
    /// Whether tap-to-pair first explains limited pairing mode; the dialog's "Don't show again" turns it off.
    /// </summary>
    public static bool ShouldShowLimitedPairingDialog { get; set; } = true;
}
