/*
 * Contract for removing one cache entry by key or compacting the cache by a percentage.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICacheManagementService
{
    bool RemoveByKey(string key);
    bool Compact(double percentage);
}
