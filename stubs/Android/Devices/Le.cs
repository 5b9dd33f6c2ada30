// Stand-in for Android.Bluetooth.LE: the scanner reports each LE printer in range (they advertise the printer
// service UUID) to the scan callback on the main thread, until StopScan (which throws while the radio is off, as Android).
using Android.OS;
using Android.Scene;

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType { AllMatches = 1 }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device) => Device = device;
        public BluetoothDevice Device { get; }
    }

    public sealed class ScanFilter : Java.Lang.Object
    {
        ParcelUuid _serviceUuid;

        internal bool Matches(ParcelUuid advertised) => _serviceUuid == null || _serviceUuid.Equals(advertised);

        public sealed class Builder : Java.Lang.Object
        {
            readonly ScanFilter _filter = new();
            public Builder SetServiceUuid(ParcelUuid serviceUuid) { _filter._serviceUuid = serviceUuid; return this; }
            public ScanFilter Build() => _filter;
        }
    }

    public sealed class ScanSettings : Java.Lang.Object
    {
        public sealed class Builder : Java.Lang.Object
        {
            public ScanSettings Build() => new();
        }
    }

    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        internal static readonly BluetoothLeScanner Instance = new();
        readonly HashSet<ScanCallback> _scanning = new();

        /// <summary>
        /// Settings are ignored, and each printer in range when the scan starts is posted once;
        /// unlike Android, a printer added later is not reported.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            lock (_scanning) _scanning.Add(callback);
            var advertised = new ParcelUuid(Phone.Bluetooth.Le.Advertised);
            foreach (var d in Phone.Bluetooth.InRange.Where(d => d.Le))
                if (filters == null || filters.Count == 0 || filters.Any(f => f.Matches(advertised)))
                    Phone.Post(() =>
                    {
                        lock (_scanning) if (!_scanning.Contains(callback)) return;
                        callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(new BluetoothDevice(d.Address)));
                    });
        }

        public void StopScan(ScanCallback callback)
        {
            if (!Phone.Bluetooth.Enabled) throw new Java.Lang.IllegalStateException("BT Adapter is not turned ON");
            lock (_scanning) _scanning.Remove(callback);
        }
    }
}
