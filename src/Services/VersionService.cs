/*
 * Reads and updates the stored version number, caching the read result in memory under one key for
 * thirty minutes. GetVersion returns the cached DTO when present; otherwise it loads from the
 * repository and caches the result. UpdateVersion writes through the repository and removes the
 * cache entry, so the next read reloads the new value.
 */
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Domain.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services;
public class VersionService : IVersionService
{
    private readonly IVersionRepository versionRepository;
    private readonly IMemoryCache memoryCache;
    public VersionService(IVersionRepository versionRepository, IMemoryCache memoryCache)
    {
        this.versionRepository = versionRepository;
        this.memoryCache = memoryCache;
    }

    public async Task<VersionDto> GetVersion()
    {
        var cacheKey = "version_number";

        if (memoryCache.TryGetValue(cacheKey, out VersionDto? cachedVersion))
        {
            return cachedVersion;
        }

        var versionResult = await versionRepository.GetVersion();

        var versionDto = new VersionDto
        {
            version = versionResult.VersionNumber,
        };

        // Expiry is absolute, 30 minutes from now, so a version changed in the store by any other
        // path is seen only after the entry expires.
        memoryCache.Set(cacheKey, versionDto, TimeSpan.FromMinutes(30));

        return versionDto;
    }

    public async Task<VersionDto> UpdateVersion( string versionNumber)
    {
        var versionDto = new VersionDto();
        var versionUpdate = await versionRepository.UpdateVersion(versionNumber);

        versionDto.version = versionUpdate.VersionNumber;
        var cacheKey = "version_number";
        // Removing rather than setting the entry makes the next GetVersion read the value back
        // from the repository.
        memoryCache.Remove(cacheKey);
        return versionDto;
    }
}
