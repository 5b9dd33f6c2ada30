using System;
using System.Collections.Generic;
using Android.Bluetooth.LE;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Java.Util;

namespace Zebra.Sdk.Printer.Discovery
{
	/// <summary>
	/// This class performs Zebra printer discovery over Bluetooth LE for Android
	/// </summary>
	public class BluetoothLeDiscoverer
	{

        private Context mContext = null;
        private DiscoveryHandler mDiscoveryHandler = null;

        // inner class declarations
        internal class BluetoothLeScanCallback : ScanCallback
        {
            BluetoothLeDiscoverer bluetoothLeDiscoverer;
            Dictionary<String, BluetoothDevice> foundDevices = new Dictionary<String, BluetoothDevice>();
            
            public BluetoothLeScanCallback(BluetoothLeDiscoverer bluetoothLeDiscoverer)
            {
                this.bluetoothLeDiscoverer = bluetoothLeDiscoverer;
            }
            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
            {
                // Devices are reported once per callback instance, keyed by address; repeated
                // advertisements from the same printer are ignored.
                if (!foundDevices.ContainsKey(result.Device.Address))
                {
                    bluetoothLeDiscoverer.mDiscoveryHandler.FoundPrinter(new DiscoveredPrinterBluetoothLe(result.Device.Address, result.Device.Name, bluetoothLeDiscoverer.mContext));
                    foundDevices.Add(result.Device.Address, result.Device);
                }
                base.OnScanResult(callbackType, result);
            }
        }
        private BluetoothLeScanCallback? mBluetoothLeScanCallback;
        private BluetoothLeScanner? mBluetoothLeScanner = null;

        private readonly UUID bleZebraPrinterUUID = UUID.FromString("0000fe79-0000-1000-8000-00805f9b34fb");
        private static long DEFAULT_DISCOVERY_TIMEOUT_INTERVAL = 30000;
        /// <summary>
        /// Minus one marks "not yet set", so the first discoverer built falls back to the default;
        /// a value set through SetDiscoveryTimeoutInterval is kept for every later scan.
        /// </summary>
        private static long discoveryTimeoutInterval = -1;

        private BluetoothLeDiscoverer(Context context, DiscoveryHandler discoveryHandler)
		{
            mContext = context;
            mDiscoveryHandler = discoveryHandler;
            // Null when the device has no Bluetooth adapter; DoBluetoothLeDisco then does nothing,
            // so neither the stop timer nor DiscoveryFinished ever runs.
            mBluetoothLeScanner = BluetoothAdapter.DefaultAdapter?.BluetoothLeScanner;
            if (discoveryTimeoutInterval == -1)
            {
                discoveryTimeoutInterval = DEFAULT_DISCOVERY_TIMEOUT_INTERVAL;
            }
            mBluetoothLeScanCallback = new BluetoothLeScanCallback(this);
        }

        /// <summary>
        /// Scans for printers over Bluetooth LE until the discovery timeout interval elapses.
        /// </summary>
        /// <param name="context">The context of the application doing the discovery</param>
        /// <param name="discoveryHandler">The handler that will handle the printers discovered or error codes returned</param>
        public static void FindPrinters(Context context, DiscoveryHandler discoveryHandler)
        {
            BluetoothAdapter? bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

            // Make sure bluetooth is enabled.
            if (!context.PackageManager.HasSystemFeature(Android.Content.PM.PackageManager.FeatureBluetoothLe))
            {
                discoveryHandler.DiscoveryError("No bluetooth low energy radio found");
            }
            else if (bluetoothAdapter == null)
            {
                discoveryHandler.DiscoveryError("No bluetooth radio found");
            }
            else if (!bluetoothAdapter.IsEnabled)
            {
                discoveryHandler.DiscoveryError("Bluetooth radio is currently disabled");
            }
            else
            {
                //If we are already doing discovery, just cancel previous discovery
                if (bluetoothAdapter.IsDiscovering)
                {
                    bluetoothAdapter.CancelDiscovery();
                }
                // The application context is kept rather than the caller's, so a discoverer whose
                // timer is still pending holds no reference to an activity.
                BluetoothLeDiscoverer discoverer = new BluetoothLeDiscoverer(context.ApplicationContext, discoveryHandler);
                discoverer.DoBluetoothLeDisco();
            }
		}

        /// <summary>
        /// Runs once, from the delayed post on the main looper, after the timeout interval.
        /// </summary>
        private void StopBluetoothLeDiscovery()
        {
            try
            {
                mBluetoothLeScanner.StopScan(mBluetoothLeScanCallback);
            }
            catch (Java.Lang.IllegalStateException)
            {
                // Bluetooth was turned off during the scan, which ended the scan with it.
            }
            if (mDiscoveryHandler != null)
            {
                mDiscoveryHandler.DiscoveryFinished();
            }
        }

        /// <summary>
        /// Override the default discovery timeout interval. Default = 30 seconds
        /// </summary>
        public static void SetDiscoveryTimeoutInterval(long mSec)
        {
            // Static, so this applies to every discovery started afterwards, not to one already
            // running.
            discoveryTimeoutInterval = mSec;
        }

        private void DoBluetoothLeDisco()
        {
            // Stop scanning after the discovery timeout interval.
            if (mBluetoothLeScanner != null)
            {
                // The stop action is posted to the main looper before the scan starts; with the
                // default interval, DiscoveryFinished arrives 30000 ms later even if no printer
                // was found.
                Android.OS.Handler handler = new Android.OS.Handler(Android.OS.Looper.MainLooper);
                Action stopDiscoveryAction = new Action(StopBluetoothLeDiscovery);
                handler.PostDelayed(stopDiscoveryAction, discoveryTimeoutInterval);

                // Build the scan filter for the printer service UUID
                var scanFilter = new ScanFilter.Builder().SetServiceUuid(new Android.OS.ParcelUuid(bleZebraPrinterUUID)).Build();
                var scanFilterList = new List<ScanFilter>();
                scanFilterList.Add(scanFilter);

                // Build the scan settings
                var scanSettings = new ScanSettings.Builder().Build();

                mBluetoothLeScanner.StartScan(scanFilterList, scanSettings, mBluetoothLeScanCallback);                
            }
        }
    }
}
