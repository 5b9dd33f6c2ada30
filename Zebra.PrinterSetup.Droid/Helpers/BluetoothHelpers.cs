/*
 * Gets the Bluetooth adapter ready for use. If it is off, the user is asked through a Forms alert;
 * then the runtime permission that this Android version needs is checked and, if missing,
 * requested. Only after that is the adapter turned on, followed by a fixed wait. The result is
 * true only when the adapter was on or the user agreed, the permission step did not fail, and
 * Enable accepted the request. BluetoothConnectPermission supplies the scan and connect
 * permissions used on API 31 and up.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using JalmeTra.BigBang.XamForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Zebra.PrinterSetup.Values;

namespace Zebra.PrinterSetup.Droid.Helpers
{
    public static class BluetoothHelpers
    {
        public static async Task<bool> EnableBluetooth(Context context)
        {
            var btManager = context.GetSystemService(Context.BluetoothService) as BluetoothManager;
            var btAdapter = btManager.Adapter;

            var enabled = false;

            if (btAdapter.IsEnabled)
            {
                enabled = true;
            }
            else
            {
                var confirm = await MainThread.InvokeOnMainThreadAsync(() => 
                    ApplicationBase.Current.MainPage.DisplayAlert(Strings.BluetoothHelpers_BluetoothNeeded, Strings.BluetoothHelpers_PrinterSetupTurnOn, Strings.BluetoothHelpers_Allow, Strings.BluetoothHelpers_Deny));

                // The adapter is turned on after the permission step below: on API 31 and up
                // Enable() throws without the connect permission.
                enabled = confirm;
            }

            if (enabled)
            {
                // The outer await waits for the inner async lambda's task, so enabled holds its
                // final value before the check below.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Android 12 (S) and later need the scan and connect permissions; older
                    // versions ask for location-while-in-use instead.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
                    {
                        var permissionStatus = await Permissions.CheckStatusAsync<BluetoothConnectPermission>();

                        // enabled is lowered only when a request is made and refused; a permission
                        // already granted leaves it unchanged.
                        if (permissionStatus != PermissionStatus.Granted)
                        {
                            permissionStatus = await Permissions.RequestAsync<BluetoothConnectPermission>();
                            enabled = permissionStatus == PermissionStatus.Granted;
                        }
                    }
                    else
                    {
                        var permissionStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

                        if (permissionStatus != PermissionStatus.Granted)
                        {
                            permissionStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                            enabled = permissionStatus == PermissionStatus.Granted;
                        }
                    }
                });

            }

            // When the adapter is already on, neither Enable nor the wait runs.
            if (enabled && !btAdapter.IsEnabled)
            {
                // Enable() returns false when the system refuses. It returns before the adapter is
                // on, so the fixed wait gives it time before it is used.
                enabled = btAdapter.Enable();
                await Task.Delay(Durations.BluetoothEnableWait);
            }

            return enabled;
        }
    }

    /// <summary>
    /// Xamarin.Essentials permission that asks for Bluetooth scan and connect together, each marked
    /// as a runtime permission.
    /// </summary>
    class BluetoothConnectPermission : Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var list = new List<(string androidPermission, bool isRuntime)>();
                list.Add((Android.Manifest.Permission.BluetoothScan, true));
                list.Add((Android.Manifest.Permission.BluetoothConnect, true));
                return list.ToArray();
            }
        }
    }
}
