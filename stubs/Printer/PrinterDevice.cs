// Stand-in for the printer device: listens on 127.0.0.1 only. The printing and status ports (TCP) answer
// `! U1 getvar "name"` with `"value"` and store `! U1 setvar "name" "value"`; anything else is kept as print
// data in Received. The discovery port (UDP) answers the datagram DISCOVER with KEY=VALUE lines.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Printer;

/// <summary>
/// Each port is chosen by the system at every start, since all three are bound to port 0 and then
/// read back, whereas a networked label printer listens on fixed ports such as 9100 for raw
/// printing. Callers therefore have to take the numbers from PrintingPort, StatusPort and
/// DiscoveryPort. Turning Online off stands in for the printer going away: new connections are
/// reset, open ones are dropped, and discovery stops answering.
/// </summary>
public sealed class PrinterDevice : IDisposable
{
    static readonly Regex GetVar = new("^! U1 getvar \"([^\"]*)\"\\s*$");
    static readonly Regex SetVar = new("^! U1 setvar \"([^\"]*)\" \"([^\"]*)\"\\s*$");

    readonly TcpListener printing = new(IPAddress.Loopback, 0), status = new(IPAddress.Loopback, 0);
    readonly UdpClient discovery = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly List<TcpClient> clients = new();
    readonly MemoryStream received = new();
    volatile bool online = true, disposed;

    public Dictionary<string, string> Settings { get; } = new()
    {
        ["device.unique_id"] = "PRN0000001",
        ["device.friendly_name"] = "PRN0000001",
        ["device.product_name"] = "Label Printer 4in",
        ["appl.name"] = "V1.0.0",
        ["bluetooth.address"] = "00:11:22:33:44:55",
        ["wlan.mac_addr"] = "00:11:22:33:44:56",
        ["internal_wired.mac_addr"] = "00:11:22:33:44:57",
    };

    public int PrintingPort { get; }
    public int StatusPort { get; }
    public int DiscoveryPort { get; }

    /// <summary>Print data received on either TCP port, one char per byte (Latin-1).</summary>
    public string Received { get { lock (received) return Encoding.Latin1.GetString(received.ToArray()); } }

    public PrinterDevice()
    {
        Start(printing);
        Start(status);
        PrintingPort = ((IPEndPoint)printing.LocalEndpoint).Port;
        StatusPort = ((IPEndPoint)status.LocalEndpoint).Port;
        DiscoveryPort = ((IPEndPoint)discovery.Client.LocalEndPoint!).Port;
        new Thread(AnswerDiscovery) { IsBackground = true, Name = "printer discovery" }.Start();
    }

    /// <summary>Off: the TCP ports reset each connection at once, open ones are dropped, discovery goes unanswered.</summary>
    public bool Online
    {
        get => online;
        set
        {
            lock (clients)
            {
                if (value == online || disposed) return;
                online = value;
                if (value) return;
                foreach (var c in clients) c.Close();
                clients.Clear();
            }
        }
    }

    /// <summary>Connections reset while the printer was off.</summary>
    public int Refused { get; private set; }

    public void Dispose()
    {
        Online = false;
        disposed = true;
        printing.Stop();
        status.Stop();
        discovery.Close();
    }

    void Start(TcpListener listener)
    {
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        new Thread(() => Accept(listener)) { IsBackground = true, Name = "printer accept" }.Start();
    }

    void Accept(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                lock (clients)
                {
                    if (!online)
                    {
                        Refused++;
                        client.Client.LingerState = new LingerOption(true, 0);
                        client.Close();
                        continue;
                    }
                    clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "printer connection" }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    void Serve(TcpClient client)
    {
        var pending = new List<byte>();
        var atLineStart = true;
        var buffer = new byte[4096];
        try
        {
            var stream = client.GetStream();
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.AsSpan(0, n));
                while (pending.Count > 0)
                {
                    var nl = pending.IndexOf((byte)'\n');
                    // An SGD line is handled once it is complete; other bytes are print data at once.
                    if (atLineStart && pending[0] == (byte)'!' && nl < 0) break;
                    var chunk = pending.GetRange(0, nl < 0 ? pending.Count : nl + 1).ToArray();
                    pending.RemoveRange(0, chunk.Length);
                    var answer = atLineStart ? Command(Encoding.UTF8.GetString(chunk)) : null;
                    if (answer != null) stream.Write(Encoding.UTF8.GetBytes(answer));
                    else Keep(chunk);
                    atLineStart = nl >= 0;
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException) { }
        Keep(pending.ToArray());
        lock (clients) clients.Remove(client);
        client.Close();
    }

    /// <summary>The answer to an SGD line ("" for setvar), or null when the line is print data.</summary>
    string? Command(string line)
    {
        lock (Settings)
        {
            var m = GetVar.Match(line);
            if (m.Success) return "\"" + (Settings.TryGetValue(m.Groups[1].Value, out var v) ? v : "?") + "\"";
            m = SetVar.Match(line);
            if (!m.Success) return null;
            Settings[m.Groups[1].Value] = m.Groups[2].Value;
            return "";
        }
    }

    void Keep(byte[] data)
    {
        lock (received) received.Write(data);
    }

    void AnswerDiscovery()
    {
        try
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var datagram = discovery.Receive(ref from);
                if (!online || Encoding.ASCII.GetString(datagram).Trim() != "DISCOVER") continue;
                string reply;
                lock (Settings)
                    reply = $"ADDRESS=127.0.0.1\nPORT_NUMBER={PrintingPort}\nHARDWARE_ADDRESS={Settings["wlan.mac_addr"]}\n" +
                            $"SERIAL_NUMBER={Settings["device.unique_id"]}\nSYSTEM_NAME={Settings["device.friendly_name"]}\n" +
                            $"FRIENDLY_NAME={Settings["device.friendly_name"]}\nPRODUCT_NAME={Settings["device.product_name"]}\n" +
                            $"FIRMWARE_VER={Settings["appl.name"]}\n";
                var bytes = Encoding.UTF8.GetBytes(reply);
                discovery.Send(bytes, bytes.Length, from);
            }
        }
        // Closed by Dispose: Receive may then throw anything (even NullReferenceException); the loop ends quietly.
        catch (Exception e) when (disposed || e is SocketException or ObjectDisposedException) { }
    }
}
