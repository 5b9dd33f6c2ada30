using System.Reactive;
using System.Reactive.Linq;
using JalmeTra.BigBang.XamForms;
using Xamarin.Forms;
using Zebra.PrinterSetup.Values;

namespace Zebra.PrinterSetup.Extensions;

public static class DialogExtensions
{
    /// <summary>
    /// Explains limited pairing mode on the main page and waits for the answer (or the token). With
    /// offerDontShowAgain the second button turns the setting off, so later taps skip the dialog.
    /// </summary>
    public static IObservable<Unit> PromptLimitedPairingModeDialog(this IObservable<Unit> source, CancellationToken token, bool offerDontShowAgain) =>
        source.SelectMany(async _ =>
        {
            var page = ApplicationBase.Current.MainPage;
            if (offerDontShowAgain)
            {
                var keepShowing = await Device.InvokeOnMainThreadAsync(() =>
                    page.DisplayAlert(Strings.title_limited_pairing, Strings.LimitedPairing_Message, Strings.ok, Strings.dont_show_again)).WaitAsync(token);
                if (!keepShowing)
                    Settings.ShouldShowLimitedPairingDialog = false;
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(() =>
                    page.DisplayAlert(Strings.title_limited_pairing, Strings.LimitedPairing_Message, Strings.ok)).WaitAsync(token);
            }
            return Unit.Default;
        });
}
