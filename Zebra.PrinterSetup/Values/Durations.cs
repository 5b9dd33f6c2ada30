namespace Zebra.PrinterSetup.Values;

public static class Durations
{
    /// <summary>Default time limit of one TryDiscoveringDevice, retries included.</summary>
    public static readonly TimeSpan FullDiscoveryDuration = TimeSpan.FromSeconds(30);
    /// <summary>Time limit of each tap-to-pair candidate.</summary>
    public static readonly TimeSpan DiscoveryAttemptDuration = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DiscoveryRetryBufferDuration = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DiscoveryRetryUsbBufferDuration = TimeSpan.FromSeconds(2);
    /// <summary>Wait after asking the Bluetooth adapter to turn on.</summary>
    public static readonly TimeSpan BluetoothEnableWait = TimeSpan.FromSeconds(2);
    /// <summary>Settling pause after an underlying connection is closed.</summary>
    public static readonly TimeSpan SmallUploadCloseBuffer = TimeSpan.FromMilliseconds(500);
    /// <summary>Pause before and after an immediate close.</summary>
    public static readonly TimeSpan SoftOpenCloseBufferDuration = TimeSpan.FromMilliseconds(250);
}
