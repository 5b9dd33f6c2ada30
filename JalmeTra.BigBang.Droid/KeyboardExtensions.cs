/*
 * Hides the on-screen keyboard for an activity through the system input method service, using the
 * window of whichever view currently has focus.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;

namespace JalmeTra.BigBang.Droid
{
    public static class KeyboardExtensions
    {
        public static void DismissKeyboard(this Activity activity)
        {
            DismissKeyboardInternal(activity);
        }

        private static void DismissKeyboardInternal(Activity activity)
        {
            if (activity == null)
                return;

            var im = activity.GetSystemService (Context.InputMethodService) as InputMethodManager;
            // With no focused view there is no window token to pass, so this returns quietly, as
            // it does for a null activity or a missing service.
            if (im == null || activity.CurrentFocus == null)
                return;

            im.HideSoftInputFromWindow(activity.CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
        }
    }
}
