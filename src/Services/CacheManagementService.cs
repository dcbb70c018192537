/*
 * Wraps the injected IMemoryCache to remove single entries and to compact the cache, reporting the
 * outcome as a bool. Removal errors are sent to Exceptionless, tagged "Cache", and return false.
 */
using valdaRia.Core.Domain.Interfaces;
using Exceptionless;
using Microsoft.Extensions.Caching.Memory;
using System;

namespace valdaRia.Core.Application.Services;

public class CacheManagementService(IMemoryCache memoryCache) : ICacheManagementService
{
    private readonly IMemoryCache _memoryCache = memoryCache;

    public bool RemoveByKey(string key)
    {
        try
        {
            _memoryCache.Remove(key);

            return true;
        }
        catch (Exception ex)
        {
            _ = ex.ToExceptionless().AddTags("Cache").AddObject(key, "key").Submit();

            return false;
        }
    }
    public bool Compact(double percentage)
    {
        // Compact exists only on the concrete MemoryCache; any other implementation returns false
        // and nothing is removed. A percentage of 0.25 removes about a quarter of the entries.
        if (_memoryCache is not MemoryCache memoryCache)
        {
            return false;
        }
        memoryCache.Compact(percentage);
        return true;
    }
}
