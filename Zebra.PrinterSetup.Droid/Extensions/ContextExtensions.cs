/*
 * Shows a two-button Android alert from any thread and returns a task that completes with true for
 * the positive button and false for the negative one.
 */
using System.Threading.Tasks;
using Android.Content;
using Java.Util;

namespace Zebra.PrinterSetup.Droid.Extensions
{
    public static class ContextExtensions
    {
        public static Task<bool> AlertAsync(this Context context, string title, string message, string positiveButton, string negativeButton)
        {
            var tcs = new TaskCompletionSource<bool>();

            // The dialog is built and shown on the main looper because Android UI must be created
            // there; the calling thread only gets the task.
            new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() =>
            {
                using (var builder = new Android.App.AlertDialog.Builder(context))
                {
                    builder.SetTitle(title)
                           .SetMessage(message)
                           .SetPositiveButton(positiveButton, (sender, args) => tcs.TrySetResult(true))
                           .SetNegativeButton(negativeButton, (sender, args) => tcs.TrySetResult(false))
                           .Show();
                }
            });

            return tcs.Task;
        }
    }
}
