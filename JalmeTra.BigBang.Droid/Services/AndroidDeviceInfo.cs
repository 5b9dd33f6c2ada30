/*
 * Android implementation of IDeviceInfo that takes an Android Context at construction and keeps it
 * in a read-only field.
 */
using Android.Content;
using JalmeTra.BigBang.Interfaces;

namespace JalmeTra.BigBang.Droid.Services
{
    public class AndroidDeviceInfo : IDeviceInfo
    {
        private readonly Context _context;

        public AndroidDeviceInfo(Context context)
        {
            _context = context;
        }
    }
}
