/*
 * Turns a printer URL into discovery results for one handler. FindPrinters checks that the URL
 * contains the expected path, parses its query variables, and reads the mB, mBL, mW and mE
 * addresses through GetAddress. A valid mB address is reported straight away as a
 * DiscoveredPrinterBluetooth. The Wi-Fi and Ethernet addresses then drive a network discovery, and
 * PrinterDiscoveryHandler filters its results before passing them on. When neither network address
 * is present, the handler is told that discovery finished, and no network search runs.
 */
namespace Zebra.Sdk.Printer.Discovery
{
	using Android.Bluetooth;
	using Android.Content;
	using Zebra.Sdk.Comm.Internal;
	using System.Collections.Generic;

	public class UrlPrinterDiscoverer
	{

		
		private UrlPrinterDiscoverer()
		{
		}

		private static readonly string INTERFACE_NOT_PRESENT = "000000000000";
		public static void FindPrinters(string url, DiscoveryHandler discoveryHandler, Context context)
		{

			string lookFor = "labelprinter.example/apps/r/nfc?";

			// A URL without this path fails here, before any parsing, so the handler gets no
			// callback at all.
			if (!url.Contains(lookFor))
			{
				throw new DiscoveryException("Unsupported URL format");
			}

			ZebraUrlParser parser = new ZebraUrlParser();
			var variables = parser.GetVariables(url);

			string mB = "mB";
			string mBL = "mBL";
			string mW = "mW";
			string mE = "mE";
			string bluetoothMacAddress = GetAddress(variables, mB);
			string bluetoothLEMacAddress = GetAddress(variables, mBL);
			string wifiMacAddress = GetAddress(variables, mW);
			string ethernetMacAddress = GetAddress(variables, mE);
			// If Bluetooth is found, then report a Bluetooth printer immediately
			if (bluetoothMacAddress != null)
			{
				BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
				if (adapter != null)
				{
					// A 12-character mB value such as 00074DABCDEF becomes 00:07:4D:AB:CD:EF here.
					// If the adapter rejects the result as an address, it is dropped with no
					// report and no error.
					string macAddress = FormatBluetoothAddress(bluetoothMacAddress);
					if (BluetoothAdapter.CheckBluetoothAddress(macAddress))
					{
						BluetoothDevice device = adapter.GetRemoteDevice(FormatBluetoothAddress(bluetoothMacAddress));
						discoveryHandler.FoundPrinter(new DiscoveredPrinterBluetooth(device.Address, device.Name));
					}
				}
			}

			else if (bluetoothLEMacAddress != null)
			{
				BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
				if (adapter != null)
				{
					string macAddress = FormatBluetoothAddress(bluetoothLEMacAddress);
					if (BluetoothAdapter.CheckBluetoothAddress(macAddress))
					{
						BluetoothDevice device = adapter.GetRemoteDevice(FormatBluetoothAddress(bluetoothLEMacAddress));
					}
				}
			}
			// Do network discovery, keeping only the printers that match the
			// Wi-Fi or Ethernet MAC addresses.
			List<string> addressList = new List<string>();
			if (wifiMacAddress != null)
			{
				addressList.Add(wifiMacAddress);
			}

			if (ethernetMacAddress != null)
			{
				addressList.Add(ethernetMacAddress);
			}

			// The Bluetooth report above does not end discovery. DiscoveryFinished comes either
			// from the network search, through PrinterDiscoveryHandler, or from the else branch.
			if (addressList.Count > 0)
			{
				NetworkDiscoverer.FindPrinters(new PrinterDiscoveryHandler(addressList, discoveryHandler));
			}
			else
			{
				discoveryHandler.DiscoveryFinished();
			}
		}

		private static string FormatBluetoothAddress(string bluetoothAddress)
		{
			// Only 12-character values get colons inserted. Any other length passes through
			// unchanged, and CheckBluetoothAddress decides whether it is usable.
			if (bluetoothAddress.Length==12)
			{
				return bluetoothAddress.Substring(0, 2) + ":" +
				bluetoothAddress.Substring(2, 2) + ":" +
				bluetoothAddress.Substring(4, 2) + ":" +
				bluetoothAddress.Substring(6, 2) + ":" +
				bluetoothAddress.Substring(8, 2) + ":" +
				bluetoothAddress.Substring(10);

			}
			else
			{
				return bluetoothAddress;
			}
		}

		/// <summary>
		/// This method takes a dictionary of variables found and looks up their value.
		/// If present, and not equal to "000000000000", the value is returned. Otherwise
		/// null is returned.
		/// </summary>
		private static string GetAddress(Dictionary<string, string> variables, string key)
		{
			string returnValue = null;
			if (variables.ContainsKey(key))
			{
				string address = variables[key];
				if (!address.Equals(INTERFACE_NOT_PRESENT))
				{
					// Uppercasing here lets PrinterDiscoveryHandler match these values against
					// hardware addresses that it also uppercases.
					returnValue = address.ToUpper();
				}
			}

			return returnValue;
		}

		private class PrinterDiscoveryHandler : DiscoveryHandler
		{
			private List<string> addressList = new List<string>();
			private DiscoveryHandler discoveryHandler = null;

			public PrinterDiscoveryHandler(List<string> addressList, DiscoveryHandler discoveryHandler)
			{
				this.addressList = addressList;
				this.discoveryHandler = discoveryHandler;
			}

			public void FoundPrinter(DiscoveredPrinter printer)
			{
				// The printer's HARDWARE_ADDRESS is stripped of colons and uppercased, so
				// 00:07:4d:ab:cd:ef matches a listed 00074DABCDEF. Printers that are not in the
				// list are skipped silently.
				if (addressList.Contains(printer.DiscoveryDataMap["HARDWARE_ADDRESS"].Replace(":", "").ToUpper()))
				{
					discoveryHandler.FoundPrinter(printer);
				}
			}

			public void DiscoveryFinished()
			{
				discoveryHandler.DiscoveryFinished();
			}
			public void DiscoveryError(string message)
			{
				discoveryHandler.DiscoveryError(message);
			}

		}
	}
}
