/*
 * Exported, transparent activity that re-sends its launching intent to MainActivity and finishes
 * at once, so it never stays on screen.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;


namespace Zebra.PrinterSetup.Droid
{
    [Activity(Name = "com.zebra.printersetup.UsbActivity", Exported = true, Theme = "@style/Transparent")]
    public class UsbActivity : Android.App.Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The copy keeps the original action, data and extras; only the target component is
            // changed.
            Intent nIntent = new Intent(Intent);
            nIntent.SetComponent(new ComponentName("com.zebra.printersetup", "com.zebra.printersetup.MainActivity"));
            StartActivity(nIntent, savedInstanceState);
            Finish();
        }
    }
}
