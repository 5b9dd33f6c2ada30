/*
 * Contract to turn crash reporting on or off with a flag.
 */
namespace Zebra.PrinterSetup.Interfaces;

public interface IFirebaseCrashlytics
{
    void EnableCrashlytics(bool value);
}
