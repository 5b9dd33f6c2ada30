/*
 * Contract for platform code that hides the on-screen keyboard.
 */
namespace Zebra.PrinterSetup.Interfaces;

public interface IKeyboardManager
{
    void DismissKeyboard();
}
