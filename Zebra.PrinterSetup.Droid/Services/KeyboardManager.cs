/*
 * Hides the soft keyboard for an activity by asking the input method service to drop input tied to
 * the window token of the activity's decor view.
 */
using Android.Views.InputMethods;

namespace Zebra.PrinterSetup.Droid.Services;

using Zebra.PrinterSetup.Interfaces;

public class KeyboardManager : IKeyboardManager
{
    private readonly Android.App.Activity _activity;

    public KeyboardManager(Android.App.Activity activity)
    {
        _activity = activity;
    }

    public void DismissKeyboard()
    {
        InputMethodManager inputMethodManager = _activity.GetSystemService(Android.Content.Context.InputMethodService) as InputMethodManager;
        // NotAlways hides the keyboard unless it was originally shown with the forced flag.
        inputMethodManager.HideSoftInputFromWindow(_activity.Window.DecorView.WindowToken, HideSoftInputFlags.NotAlways);
    }
}
