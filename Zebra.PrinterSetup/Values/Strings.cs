/*
 * Constant English texts for titles, buttons, alerts and page labels; those holding {0} are filled
 * by string.Format or by a binding's StringFormat before they are shown.
 */
namespace Zebra.PrinterSetup.Values;

/// <summary>
/// The app's texts (English).
/// </summary>
public static class Strings
{
    public const string title_searching_for_printer = "Searching for printer";
    public const string title_printer_not_found = "Printer not found";
    /// <summary>
    /// Title for GeneralException alerts and for ExceptionInformationViewModel alerts that carry no
    /// Header.
    /// </summary>
    public const string title_error = "Error";
    public const string title_multiple_usb_devices = "Multiple USB printers";
    public const string title_limited_pairing = "Limited pairing mode";
    public const string dismiss = "Dismiss";
    public const string ok = "OK";
    /// <summary>
    /// Second button of the limited pairing dialog; choosing it sets
    /// Settings.ShouldShowLimitedPairingDialog to false.
    /// </summary>
    public const string dont_show_again = "Don't show again";

    public const string Connectivity_ConnectingUSB = "Connecting to the USB printer...";
    public const string Connectivity_LookingForTapToPair = "Looking for the printer you tapped...";
    /// <summary>
    /// Holds one {0} placeholder that must be filled with string.Format before the text is shown.
    /// </summary>
    public const string Android_NfcAttemptingConnection = "Attempting connection over {0}...";
    public const string Exception_UnableToFindAddress = "The tag did not contain a printer address.";
    public const string DeviceManagement_CheckYourSettings = "The printer could not be reached. Check your printer and phone settings and try again.";
    public const string Bluetooth_BluetoothMustBeEnabled = "Bluetooth must be turned on to connect to this printer.";
    public const string Alert_PermissionRequired = "Permission required";
    public const string Alert_PermissionLocation = "Printer Setup needs location and Bluetooth access to find printers near you.";
    public const string BluetoothHelpers_BluetoothNeeded = "Bluetooth needed";
    public const string BluetoothHelpers_PrinterSetupTurnOn = "Printer Setup wants to turn on Bluetooth.";
    public const string BluetoothHelpers_Allow = "Allow";
    public const string BluetoothHelpers_Deny = "Deny";
    public const string ConnectionManager_CannotConnectToUSB = "Cannot connect to the USB printer without permission.";
    /// <summary>
    /// Holds one {0} placeholder that must be filled with string.Format before the text is shown.
    /// </summary>
    public const string ConnectionManager_USBDeviceNotFound = "USB device {0} was not found.";
    /// <summary>
    /// App fills {0} with the device name from the MultipleUsbDevicesConnected message, so "dev2"
    /// gives "More than one USB printer is connected (dev2). Connect only one."
    /// </summary>
    public const string MultipleUsbDevicesConnected_Message = "More than one USB printer is connected ({0}). Connect only one.";
    public const string LimitedPairing_Message = "If the printer is in limited pairing mode, press its feed button so it can be paired.";
    public const string MainPage_Title = "Printer Setup";
    /// <summary>
    /// MainPage's binding fills {0} with the current printer's ToString; a null printer shows
    /// MainPage_NoPrinter instead of this format.
    /// </summary>
    public const string MainPage_CurrentPrinter = "Current printer: {0}";
    /// <summary>
    /// Used as the binding's TargetNullValue, so it is shown as it stands and repeats the
    /// MainPage_CurrentPrinter prefix itself.
    /// </summary>
    public const string MainPage_NoPrinter = "Current printer: none";
}
