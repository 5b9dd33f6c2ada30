/*
 * Wraps an Android BluetoothSocket as a ZebraSocket. Connect runs a watchdog: if the blocking
 * connect has not returned within 35 seconds, a thread closes the socket and removes the device's
 * bond.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Util;

namespace Zebra.Sdk.Comm.Internal
{
    /// <summary>
    /// Simple class used to wrap the BluetoothSocket class.
    /// </summary>
    internal class ZebraBluetoothSocket : ZebraSocket
    {
        private BluetoothSocket bSocket;
        private const int MAX_TIMEOUT = 35000;

        public ZebraBluetoothSocket(BluetoothSocket bSocket)
        {
            this.bSocket = bSocket;
        }

        public void Close()
        {
            bSocket.Close();
        }

        /// <summary>
        /// Each call builds a new BinaryReader over the socket's stream, and GetOutputStream does
        /// the same with a BinaryWriter.
        /// </summary>
        public BinaryReader GetInputStream()
        {
            return new BinaryReader(bSocket.InputStream);
        }

        public BinaryWriter GetOutputStream()
        {
            return new BinaryWriter(bSocket.OutputStream);
        }

        public void Connect()
        {
            var thread = new Thread(() =>
            {
                try
                {
                    var device = bSocket.RemoteDevice;
                    Close();
                    UnpairDevice(device);
                }
                catch (IOException e)
                {
                    Log.Error("", "Exception Thrown during Thread: " + e.StackTrace);
                }
            });

            var cts = new CancellationTokenSource();

            // After MAX_TIMEOUT ms the continuation starts the thread. Cancelling cts before then
            // stops the continuation, so a connect that returns or throws in time leaves the bond
            // alone.
            Task.Delay(MAX_TIMEOUT).ContinueWith(t => thread.Start(), cts.Token);
            try
            {
                bSocket.Connect();
            }
            finally
            {
                // Because this runs in finally, the watchdog is cancelled whether Connect succeeds
                // or throws.
                cts.Cancel();
            }      
            
        }

        private void UnpairDevice(BluetoothDevice device)
        {
            try
            {
                // Calls removeBond by name through Java reflection with no arguments. Any Java
                // exception is logged with an empty tag and swallowed.
                var m = device.Class.GetMethod("removeBond", null);
                m.Invoke(device, null);
            }
            catch (Java.Lang.Exception e)
            {
                Log.Error("", "Exception Thrown during Thread: " + e.StackTrace);
            }
        }
    }
}
