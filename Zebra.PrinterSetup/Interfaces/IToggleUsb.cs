namespace Zebra.PrinterSetup.Interfaces;

/// <summary>
/// Turns on or off the app's start when a USB printer is plugged in.
/// </summary>
public interface IToggleUsb
{
    void EnableUsbListener();
    void DisableUsbListener();
}
