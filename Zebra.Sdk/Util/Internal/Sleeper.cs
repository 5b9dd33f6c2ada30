/*
 * Blocks the calling thread for a given number of milliseconds through a lazily created shared
 * instance. The protected constructor and virtual PerformSleep allow a subclass to alter the wait.
 */
using System;
using System.Threading.Tasks;

namespace Zebra.Sdk.Util.Internal
{
    internal class Sleeper
    {
        private static Sleeper? sleeper;

        protected Sleeper()
        {
        }

        private static Sleeper? GetInstance()
        {
            if (sleeper == null)
            {
                sleeper = new Sleeper();
            }
            return sleeper;
        }

        public static void Sleep(long millis)
        {
            GetInstance()?.PerformSleep(millis);
        }

        protected virtual void PerformSleep(long millis)
        {
            try
            {
                // millis is cast to int. Any exception from Delay or Wait is swallowed, so a
                // rejected delay just returns early.
                Task.Delay((int)millis).Wait();
            }
            catch (Exception)
            {
                // don't even worry about the interrupted exception
            }
        }
    }
}
