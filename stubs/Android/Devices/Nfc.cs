// Stand-in for Android.Nfc (adapter, reader mode, tags, NDEF) and Android.Net.Wifi.WifiManager. Tags are tapped
// from the scene (Android.Scene.Phone.Nfc.TapTag).
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Scene;

namespace Android.Nfc
{
    [Flags]
    public enum NfcReaderFlags { NfcA = 1, NfcB = 2, NfcF = 4, NfcV = 8, NfcBarcode = 16 }

    public sealed class NfcAdapter : Java.Lang.Object
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";
        static readonly NfcAdapter Instance = new();

        NfcAdapter() { }

        public interface IReaderCallback : IJavaObject
        {
            void OnTagDiscovered(Tag tag);
        }

        /// <summary>The reader callback while an activity has reader mode on, else null.</summary>
        internal (Activity Activity, IReaderCallback Callback)? ReaderMode { get; private set; }

        public static NfcAdapter GetDefaultAdapter(Context context) => Phone.Features.Contains("android.hardware.nfc") ? Instance : null;

        /// <summary>
        /// Flags and extras are ignored here and any tapped tag reaches the callback, whereas
        /// Android polls only the technologies the flags name.
        /// </summary>
        public void EnableReaderMode(Activity activity, IReaderCallback callback, NfcReaderFlags flags, Bundle extras) =>
            ReaderMode = (activity, callback);

        public void DisableReaderMode(Activity activity)
        {
            if (ReaderMode?.Activity == activity) ReaderMode = null;
        }
    }

    public sealed class Tag : Java.Lang.Object
    {
        internal Tag(NdefMessage message) => Message = message;
        internal NdefMessage Message { get; }
    }

    public sealed class NdefMessage : Java.Lang.Object, IParcelable
    {
        readonly NdefRecord[] _records;
        public NdefMessage(NdefRecord[] records) => _records = records;
        public NdefRecord[] GetRecords() => _records;
    }

    public sealed class NdefRecord : Java.Lang.Object
    {
        readonly byte[] _payload;
        internal NdefRecord(byte[] payload) => _payload = payload;
        public byte[] GetPayload() => _payload;
    }
}

namespace Android.Nfc.Tech
{
    public sealed class Ndef : Java.Lang.Object
    {
        Ndef(NdefMessage message) => CachedNdefMessage = message;

        /// <summary>Null for a tag without NDEF data.</summary>
        public static Ndef Get(Tag tag) => tag.Message == null ? null : new Ndef(tag.Message);

        public NdefMessage CachedNdefMessage { get; }
    }
}

namespace Android.Net.Wifi
{
    public sealed class WifiManager : Java.Lang.Object
    {
        public bool IsWifiEnabled => Phone.WifiEnabled;
    }
}
