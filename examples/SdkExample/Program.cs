// Finds a printer on the network and asks it for its serial number and firmware. There is no real printer here, so a
// printer stand-in listens on 127.0.0.1 and discovery is pointed at it.
using System.Text;
using Stubs.Printer;
using Zebra.Sdk.Printer.Discovery;

using var printer = new PrinterDevice();
NetworkDiscoverer.DiscoveryAddress = "127.0.0.1";
NetworkDiscoverer.DiscoveryPort = printer.DiscoveryPort;

var handler = new Handler();
NetworkDiscoverer.FindPrinters(handler);
handler.Done.Wait();

foreach (var found in handler.Printers)
{
    Console.WriteLine($"Found {found.Address}:{found.DiscoveryDataMap["PORT_NUMBER"]} ({found.DiscoveryDataMap["PRODUCT_NAME"]})");
    var connection = found.GetConnection();
    connection.Open();
    try
    {
        foreach (var setting in new[] { "device.unique_id", "appl.name" })
        {
            var answer = connection.SendAndWaitForResponse(Encoding.UTF8.GetBytes($"! U1 getvar \"{setting}\"\r\n"), 5000, 500, null);
            Console.WriteLine($"  {setting} = {Encoding.UTF8.GetString(answer)}");
        }
    }
    finally
    {
        connection.Close();
    }
}

class Handler : DiscoveryHandler
{
    public List<DiscoveredPrinter> Printers { get; } = new();
    public ManualResetEventSlim Done { get; } = new();

    public void FoundPrinter(DiscoveredPrinter printer) => Printers.Add(printer);

    public void DiscoveryFinished()
    {
        Console.WriteLine($"Discovery finished: {Printers.Count} printer(s)");
        Done.Set();
    }

    public void DiscoveryError(string message)
    {
        Console.WriteLine("Discovery failed: " + message);
        Done.Set();
    }
}
