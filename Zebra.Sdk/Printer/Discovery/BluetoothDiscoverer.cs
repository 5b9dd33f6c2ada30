/*
 * FindPrinters reports through a DiscoveryHandler. It raises an error for a missing or disabled
 * radio or a failed start. Otherwise it sends one FoundPrinter per new address and
 * DiscoveryFinished when the adapter's run ends. A broadcast receiver, registered before discovery
 * starts, carries the results and removes itself at the end. FindServices passes the formatted MAC
 * address to BtServiceDiscoverer.
 */
namespace Zebra.Sdk.Printer.Discovery
{
	using System.Collections.Generic;
	using Android.Bluetooth;
	using Android.Content;
	using Zebra.Sdk.Comm.Internal;

	/// <summary>Finds Bluetooth printers through the adapter's discovery, and the channels one printer offers.</summary>
	public class BluetoothDiscoverer
	{
		/// <summary>
		/// The private constructor leaves only the static methods usable.
		/// </summary>
		private BluetoothDiscoverer()
		{
		}

		/// <summary>Each device the adapter's discovery finds is reported once; DiscoveryFinished ends it.</summary>
		public static void FindPrinters(Context context, DiscoveryHandler discoveryHandler)
		{
			BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
			if (adapter == null)
			{
				discoveryHandler.DiscoveryError("No bluetooth radio found");
			}
			else if (!adapter.IsEnabled)
			{
				discoveryHandler.DiscoveryError("Bluetooth radio is currently disabled");
			}
			else
			{
				if (adapter.IsDiscovering)
				{
					// Any run already under way is cancelled before a new one starts.
					adapter.CancelDiscovery();
				}
				var filter = new IntentFilter(BluetoothDevice.ActionFound);
				filter.AddAction(BluetoothAdapter.ActionDiscoveryFinished);
				var receiver = new DiscoveryReceiver(context, discoveryHandler);
				// Registered before StartDiscovery so the earliest results reach it.
				context.RegisterReceiver(receiver, filter);
				if (!adapter.StartDiscovery())
				{
					// Removed at once on failure; otherwise only a finished broadcast would remove
					// it.
					context.UnregisterReceiver(receiver);
					discoveryHandler.DiscoveryError("Bluetooth discovery could not start");
				}
			}
		}

		/// <summary>Reports each printer channel the device at macAddress offers, then DiscoveryFinished.</summary>
		public static void FindServices(Context context, string macAddress, ServiceDiscoveryHandler serviceDiscoveryHandler)
		{
			new BtServiceDiscoverer(BluetoothHelper.FormatMacAddress(macAddress), serviceDiscoveryHandler).DoDiscovery(context);
		}

		private class DiscoveryReceiver : BroadcastReceiver
		{
			private readonly Context registeredWith;
			private readonly DiscoveryHandler discoveryHandler;
			/// <summary>
			/// Addresses already reported in this run. Every device found is reported, printer or
			/// not, since nothing filters by class.
			/// </summary>
			private readonly HashSet<string> found = new HashSet<string>();

			public DiscoveryReceiver(Context registeredWith, DiscoveryHandler discoveryHandler)
			{
				this.registeredWith = registeredWith;
				this.discoveryHandler = discoveryHandler;
			}

			public override void OnReceive(Context context, Intent intent)
			{
				if (BluetoothDevice.ActionFound.Equals(intent.Action))
				{
					var device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
					// A broadcast with no device is ignored, and an address already reported is
					// not reported again.
					if (device != null && found.Add(device.Address))
					{
						discoveryHandler.FoundPrinter(new DiscoveredPrinterBluetooth(device.Address, device.Name));
					}
				}
				else if (BluetoothAdapter.ActionDiscoveryFinished.Equals(intent.Action))
				{
					// Unregisters itself before reporting the end, so later broadcasts no longer
					// reach this handler.
					registeredWith.UnregisterReceiver(this);
					discoveryHandler.DiscoveryFinished();
				}
			}
		}
	}
}
