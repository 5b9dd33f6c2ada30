// Stand-in for what surrounds the app on a phone: the launcher, the user's hands, a printer in Bluetooth/LE range and
// on the loopback network, and its USB cable. Each typed line acts on the Android stand-in's scene (Android.Scene.Phone).
using Android.Content;
using Android.Nfc;
using Android.OS;
using Android.Scene;
using Stubs.Printer;
using Xamarin.Forms;
using Zebra.PrinterSetup.Droid;
using Zebra.Sdk.Printer.Discovery;

namespace Host;

public sealed class Scene : IDisposable
{
    public const string PrinterUsb = "/dev/bus/usb/001/002", SecondUsb = "/dev/bus/usb/001/003";
    public const string Lines = "plug [second] | unplug [second] | tap <url> | open <url> | bluetooth on|off | back | pause | resume | " +
                                "answer <button> | screen | wait <seconds> | quit";

    public PrinterDevice Printer { get; } = new();

    public Scene()
    {
        NetworkDiscoverer.DiscoveryAddress = "127.0.0.1";
        NetworkDiscoverer.DiscoveryPort = Printer.DiscoveryPort;
        Phone.Manifest = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
        Phone.Bluetooth.Enabled = true;
        Phone.Bluetooth.Add(Printer.Settings["bluetooth.address"], Printer.Settings["device.friendly_name"], Printer.PrintingPort, Printer.StatusPort);
    }

    /// <summary>Starts the app as the launcher does, or through a line (e.g. "plug", "tap URL") that makes Android start it.</summary>
    public void Launch(string line = null)
    {
        if (string.IsNullOrWhiteSpace(line))
            Phone.Launch<MainActivity>();
        else
            Run(line);
    }

    /// <summary>Acts on one typed line; false once the line is quit.</summary>
    public bool Run(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var arg = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words.FirstOrDefault())
            {
                case null: break;
                case "plug": Plug(arg == "second"); break;
                case "unplug": Phone.Usb.Unplug(arg == "second" ? SecondUsb : PrinterUsb); break;
                case "tap": Phone.Nfc.TapTag(arg); break;
                case "open": // the tag's link opened as a VIEW intent; it carries the tag's NDEF message, which HandleNfc reads
                    Phone.Deliver(new Intent(Intent.ActionView, Android.Net.Uri.Parse(arg))
                                  .PutExtra(NfcAdapter.ExtraNdefMessages, new IParcelable[] { Phone.Nfc.Message(arg) }));
                    break;
                case "bluetooth": Phone.Bluetooth.Enabled = arg == "on"; break;
                case "back": Phone.BackPressed(); break;
                case "pause": Phone.Pause(); break;
                case "resume": Phone.Resume(); break;
                case "answer": Phone.Answer(arg); break;
                case "screen": Screen(); break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg))); break;
                case "quit": return false;
                default: Phone.Output("Lines: " + Lines); break;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException)
        {
            Phone.Output(e.Message);
        }
        return true;
    }

    // The printer's cable, or a second printer of the same vendor (0x0A5F) on its own port of the hub.
    void Plug(bool second)
    {
        var serial = second ? "PRN0000002" : Printer.Settings["device.unique_id"];
        Phone.Usb.Plug(second ? SecondUsb : PrinterUsb, 0x0100, $"MFG:Label Printer;CMD:ZPL;MDL:{Printer.Settings["device.product_name"]};SN:{serial};",
                       Printer.PrintingPort);
    }

    // The texts on the Forms main page: its title, then each label, button and entry.
    void Screen() => Phone.RunOnMain(() =>
    {
        if (Application.Current?.MainPage is not { } page)
        {
            Phone.Output("[Screen] (no page)");
            return;
        }
        Phone.Output($"[Screen] {page.Title}");
        foreach (var text in Texts(page))
            Phone.Output("[Screen]   " + text);
    });

    static IEnumerable<string> Texts(Element e) =>
        (e switch { Label l => l.Text, Button b => b.Text, Entry x => x.Text, _ => null } is { Length: > 0 } text ? new[] { text } : [])
        .Concat(((IElementController)e).LogicalChildren.SelectMany(Texts));

    public void Dispose()
    {
        Phone.Reset();
        Phone.Usb.Unplug(PrinterUsb);
        Phone.Usb.Unplug(SecondUsb);
        Phone.Bluetooth.Remove(Printer.Settings["bluetooth.address"]);
        Printer.Dispose();
    }
}
