/*
 * Empty contract for data caches, implemented by DiskDataCache.
 */
namespace JalmeTra.BigBang.Interfaces
{
    public interface IDataCache
    {
    }
}
