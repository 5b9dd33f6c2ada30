/*
 * Empty contract implemented by AndroidDeviceInfo and passed to DiskDataCache.
 */
namespace JalmeTra.BigBang.Interfaces
{
    public interface IDeviceInfo
    {
    }
}
