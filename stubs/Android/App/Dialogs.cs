// Stand-in for Android.App.AlertDialog (+Builder) and PendingIntent: dialogs go on the phone's screen (Phone.ShowDialog),
// a broadcast PendingIntent is sent through Phone.SendBroadcast.
using Android.Content;
using Android.Scene;

namespace Android.App
{
    public class AlertDialog : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            string _title, _message, _positive, _negative;
            EventHandler<DialogClickEventArgs> _onPositive, _onNegative;

            public Builder(Context context) { }

            public Builder SetTitle(string title) { _title = title; return this; }
            public Builder SetMessage(string message) { _message = message; return this; }
            /// <summary>
            /// The flag is ignored here; on Android SetCancelable(false) stops the back key and
            /// outside touches from dismissing the dialog.
            /// </summary>
            public Builder SetCancelable(bool cancelable) => this;

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                (_positive, _onPositive) = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                (_negative, _onNegative) = (text, handler);
                return this;
            }

            public AlertDialog Show()
            {
                var dialog = new AlertDialog();
                var buttons = new[] { _positive, _negative }.Where(b => b != null).ToArray();
                Phone.ShowDialog(_title, _message, buttons, answer =>
                {
                    if (answer == _positive) _onPositive?.Invoke(dialog, new DialogClickEventArgs());
                    else _onNegative?.Invoke(dialog, new DialogClickEventArgs());
                });
                return dialog;
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x2000000, Immutable = 0x4000000
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly PendingIntentFlags _flags;

        PendingIntent(Intent intent, PendingIntentFlags flags)
        {
            Intent = new Intent(intent);
            _flags = flags;
        }

        internal Intent Intent { get; }

        /// <summary>
        /// Here requestCode is ignored and every call builds a new object; Android returns the
        /// existing PendingIntent for an equal intent and request code.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // Android 12 (API 31) and later insist on choosing mutability.
            if (Phone.SdkInt >= 31 && (flags & (PendingIntentFlags.Mutable | PendingIntentFlags.Immutable)) == 0)
                throw new Java.Lang.IllegalArgumentException("Targeting S+ (version 31 and above) requires that one of FLAG_IMMUTABLE or FLAG_MUTABLE be specified when creating a PendingIntent.");
            return new PendingIntent(intent, flags);
        }

        // Sends the broadcast; a mutable PendingIntent takes the fill-in intent's extras.
        public void Send(Context context, Result code, Intent intent)
        {
            var sent = new Intent(Intent);
            if (intent != null && (_flags & PendingIntentFlags.Immutable) == 0) sent.PutExtras(intent);
            Phone.SendBroadcast(sent);
        }
    }
}
