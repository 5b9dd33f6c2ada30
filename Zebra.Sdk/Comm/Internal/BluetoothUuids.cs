namespace Zebra.Sdk.Comm.Internal
{
    using System;

    /// <summary>Holds the Bluetooth service UUIDs of the printer channels.</summary>
    internal class BluetoothUuids
    {
        /// <summary>
        /// Compared against the upper-cased UUID text of discovered services, so both values must
        /// stay upper case.
        /// </summary>
        internal static readonly String STATUS_CHANNEL_ID = "AEB33570-0B7B-11E3-8FFD-0800200C9A66";
    	internal static readonly String PRINTING_CHANNEL_ID = "00001101-0000-1000-8000-00805F9B34FB";
    }
}
