/*
 * Serves permission groups from the repository and keeps each read in the shared memory cache for
 * 15 minutes from first load. Reads are cached under an id key, a code key, or one key for the
 * whole active list. Create, update and delete go straight to the repository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Bson;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Security;


namespace TorroZo.Services.Platform.Security;

public class PermissionGroupService : IOEliteService
{
    private readonly PermissionGroupRepository repo;

    private readonly IMemoryCache _cache;
    private readonly PlatformAppConfig _platformAppConfig;

    public PermissionGroupService(
        PlatformAppConfig platformAppConfig,
        PermissionGroupRepository permissionGroupRepository,
        IMemoryCache cache)
    {
        repo = permissionGroupRepository;
        _cache = cache;

        _platformAppConfig = platformAppConfig;

    }

    public PlatformAppConfig platformAppConfig => _platformAppConfig;


    /// <summary>
    /// Id keys are this prefix plus the id's string form; code keys use the longer prefix below, so
    /// code "admin" gives "permission_group:code:admin".
    /// </summary>
    private const string CacheKeyPrefix = "permission_group:";
    private const string CacheKeyAllActive = "permission_groups:all_active";
    private const string CacheKeyByCode = "permission_group:code:";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(15);


    public async Task<PermissionGroup> GetByIdAsync(DbObjectId id)
    {
        var cacheKey = $"{CacheKeyPrefix}{id}";
        // On a miss the factory loads from the repository and the result is stored even when null,
        // so a lookup that finds nothing is also answered from cache until expiry.
        return await _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            // Absolute expiry: the entry drops 15 minutes after creation whether or not it is
            // read.
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            return await repo.GetByIdAsync(id);
        });
    }

    public async Task<PermissionGroup> GetByCodeAsync(string code)
    {
        var cacheKey = CacheKeyByCode + code;
        return await _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            return await repo.GetByCodeAsync(code);
        });
    }

    public async Task<List<PermissionGroup>> GetAllActiveAsync()
    {
        // Every caller gets the same cached list instance until the entry expires.
        return await _cache.GetOrCreateAsync(CacheKeyAllActive, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            return await repo.GetAllActiveAsync();
        });
    }

    public async Task<PermissionGroup> CreateAsync(PermissionGroup group)
    {
        return await repo.CreateAsync(group);
    }

    public async Task<PermissionGroup> UpdateAsync(PermissionGroup group)
    {
        return await repo.UpdateAsync(group);
    }

    public async Task<bool> DeleteAsync(DbObjectId id)
    {
        return await repo.DeleteAsync(id);
    }
}
