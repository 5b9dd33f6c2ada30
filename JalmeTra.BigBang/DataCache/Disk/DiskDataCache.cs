/*
 * IDataCache implementation that records the device info, cache name and version it is given at
 * construction; IDataCache declares no members to implement.
 */
using JalmeTra.BigBang.Interfaces;

namespace JalmeTra.BigBang.DataCache.Disk
{
    public class DiskDataCache : IDataCache
    {
        private readonly IDeviceInfo _deviceInfo;
        private readonly string _cacheName;
        private readonly int _version;

        public DiskDataCache(IDeviceInfo deviceInfo, string cacheName, int version)
        {
            _deviceInfo = deviceInfo;
            _cacheName = cacheName;
            _version = version;
        }
    }
}
