/*
 * Turns Firebase Crashlytics crash-report collection on or off as the caller requests.
 */
using Firebase.Crashlytics;
using Zebra.PrinterSetup.Interfaces;

namespace Zebra.PrinterSetup.Droid.Services;

public class AndroidFirebaseCrashlytics: IFirebaseCrashlytics
{
    public void EnableCrashlytics(bool value)
    {
        FirebaseCrashlytics.Instance.SetCrashlyticsCollectionEnabled(value);
    }
}
