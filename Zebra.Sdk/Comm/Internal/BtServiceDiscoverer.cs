/*
 * Finds which printer channels a Bluetooth device offers by asking Android for its service UUIDs
 * over SDP. DoDiscovery registers this receiver and starts the fetch. OnReceive picks out the
 * broadcast for this device and unregisters. ProcessFoundServices then reports each recognised
 * UUID to the handler as a channel and signals that discovery is done.
 */
namespace Zebra.Sdk.Comm.Internal
{
    using System.Linq;
    using Android.Bluetooth;
    using Android.Content;
    using Android.OS;
    using Zebra.Sdk.Comm;
    using Zebra.Sdk.Printer.Discovery;

    /// <summary>Discovers the printer services offered by a Bluetooth device.</summary>
    class BtServiceDiscoverer: BroadcastReceiver
    {
        private BluetoothDevice device;
        private ServiceDiscoveryHandler serviceDiscoveryHandler;

        public BtServiceDiscoverer(string macAddress, ServiceDiscoveryHandler serviceDiscoveryHandler)
        {
            this.serviceDiscoveryHandler = serviceDiscoveryHandler;
            this.device = BluetoothAdapter.DefaultAdapter.GetRemoteDevice(macAddress);
        }

        public void DoDiscovery(Context context)
        {
            IntentFilter filter = new IntentFilter("android.bluetooth.device.action.UUID");
            // The receiver is registered before FetchUuidsWithSdp so it is already listening when
            // the UUID broadcast arrives.
            context.RegisterReceiver(this, filter);
            device.FetchUuidsWithSdp();
        }

        public override void OnReceive(Context context, Intent intent)
        {
            var action = intent.Action;
            if ("android.bluetooth.device.action.UUID".Equals(action))
            {
                var dev = (BluetoothDevice)intent.GetParcelableExtra("android.bluetooth.device.extra.DEVICE");
                // UUID broadcasts for other devices reach this receiver too and are ignored. The
                // first match unregisters it, so each DoDiscovery call handles one result.
                if (dev.Address.Equals(device.Address))
                {
                    context.UnregisterReceiver(this);
                    ProcessFoundServices(intent);
                }
            }
        }

        private void ProcessFoundServices(Intent intent)
        {
            IParcelable[] supportedDeviceServices = intent.GetParcelableArrayExtra("android.bluetooth.device.extra.UUID");

            if (supportedDeviceServices != null)
            {
                for (int i = 0; i < supportedDeviceServices.Length; i++)
                {
                    ConnectionChannel? channel = ServiceUUIDToChannel(supportedDeviceServices.ElementAt<IParcelable>(i));

                    if (channel.HasValue)
                    {
                        serviceDiscoveryHandler.FoundService(channel.Value);
                    }
                }
            }
            // Reached even when the intent carries no UUID array, so the handler still learns that
            // discovery ended.
            serviceDiscoveryHandler.DiscoveryFinished();
        }

        private ConnectionChannel? ServiceUUIDToChannel(IParcelable parcelable)
        {
            // The UUID constants are upper case, so the parcel's string form is upper-cased before
            // comparing. A UUID listed twice is reported twice.
            if (parcelable.ToString().ToUpper().Equals(BluetoothUuids.STATUS_CHANNEL_ID))
            {
                return ConnectionChannel.SINGLE_CHANNEL_STATUS;
            }
            else if (parcelable.ToString().ToUpper().Equals(BluetoothUuids.PRINTING_CHANNEL_ID))
            {
                return ConnectionChannel.MULTI_CHANNEL_PRINTER;
            }

            return null;
        }
    }
}
