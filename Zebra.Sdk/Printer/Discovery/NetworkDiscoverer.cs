namespace Zebra.Sdk.Printer.Discovery
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// Finds printers over UDP: sends the datagram "DISCOVER" to DiscoveryAddress:DiscoveryPort and reports every
	/// answer (KEY=VALUE lines) that arrives within DiscoveryTimeout ms, then DiscoveryFinished.
	/// </summary>
	public static class NetworkDiscoverer
	{
		/// <summary>Where the discovery datagram goes; runs and tests keep it on 127.0.0.1.</summary>
		public static string DiscoveryAddress { get; set; } = "127.0.0.1";

		/// <summary>The printers' UDP discovery port.</summary>
		public static int DiscoveryPort { get; set; } = 4201;

		public static int DiscoveryTimeout { get; set; } = 2000;

		/// <summary>Returns at once; the handler is called from a worker thread.</summary>
		public static void FindPrinters(DiscoveryHandler discoveryHandler)
		{
			Task.Run(() => Discover(discoveryHandler));
		}

		private static async Task Discover(DiscoveryHandler discoveryHandler)
		{
			try
			{
				using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
				await udp.SendAsync(Encoding.ASCII.GetBytes("DISCOVER"), new IPEndPoint(IPAddress.Parse(DiscoveryAddress), DiscoveryPort));
				using var window = new CancellationTokenSource(DiscoveryTimeout);
				var reported = new HashSet<string>();
				while (true)
				{
					UdpReceiveResult answer;
					try
					{
						answer = await udp.ReceiveAsync(window.Token);
					}
					catch (OperationCanceledException)
					{
						break;
					}
					var data = Parse(Encoding.UTF8.GetString(answer.Buffer));
					if (data.ContainsKey("ADDRESS") && reported.Add(data["ADDRESS"] + ":" + data.GetValueOrDefault("PORT_NUMBER")))
					{
						discoveryHandler.FoundPrinter(new DiscoveredPrinterNetwork(data));
					}
				}
			}
			catch (Exception e)
			{
				discoveryHandler.DiscoveryError(e.Message);
				return;
			}
			discoveryHandler.DiscoveryFinished();
		}

		private static Dictionary<string, string> Parse(string answer)
		{
			var data = new Dictionary<string, string>();
			foreach (var line in answer.Split('\n'))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
				{
					data[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}
			return data;
		}
	}
}
