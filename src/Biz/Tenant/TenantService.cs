/*
 * Manages tenants with a read-through cache in front of the tenant repository. Reads by id go
 * through the platform cache with a 30-minute lifetime, and a create writes the new tenant
 * straight into the cache. Updates and deletes remove the cached entry, but only after the
 * repository reports success. An update loads the current tenant through the cached read, overlays
 * the non-empty fields of the update DTO, and saves the whole entity.
 */
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Caching;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Biz.Tenant;

public class TenantService : IScopedService
{
    private ITenantRepository _repository;
    private IPlatformCacheService _cache;
    private ILogger<TenantService> _logger;

    public TenantService(
        ITenantRepository repository,
        IPlatformCacheService cache,
        ILogger<TenantService> logger)
    {
        _repository = repository;
        _cache = cache;
        _logger = logger;
    }

    public async Task<TorroZo.Biz.Tenant.Tenant> GetByIdAsync(string id)
    {
        // On a miss the factory loads the tenant from the repository; PlatformCacheService stores
        // only non-null results, so an unknown id reaches the database on every call.
        return await _cache.GetOrSetAsync(
            CacheKeys.TenantByIdKey(id),
            async () =>
            {
                _logger.LogDebug("Cache miss for tenant {TenantId}, fetching from database", id);
                return await _repository.GetByIdAsync(id);
            },
            TimeSpan.FromMinutes(30));
    }

    public async Task<List<TorroZo.Biz.Tenant.Tenant>> ListAsync(int page = 1, int pageSize = 20, string search = null)
    {
        // Paging is clamped before the repository call: page 0 becomes 1, pageSize 0 becomes 20,
        // and pageSize 500 becomes 100.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        return await _repository.ListAsync(page, pageSize, search);
    }

    public async Task<TorroZo.Biz.Tenant.Tenant> CreateAsync(TorroZo.Biz.Tenant.Tenant tenant)
    {
        var result = await _repository.CreateAsync(tenant);
        // Only a non-null result is cached, under the id the repository returned, so the next
        // GetByIdAsync for it skips the database.
        if (result != null)
        {
            await _cache.SetAsync(
                CacheKeys.TenantByIdKey(result.Id.ToString()),
                result,
                TimeSpan.FromMinutes(30));
        }
        return result;
    }

    public async Task<TorroZo.Biz.Tenant.Tenant> UpdateAsync(string id, TorroZo.DTOs.Tenant.TenantUpdateDto dto)
    {
        // The current tenant comes from the cache when an entry is there, so the update builds on
        // the cached copy.
        var existing = await GetByIdAsync(id);
        if (existing == null)
        {
            _logger.LogWarning("Tenant {TenantId} not found for update", id);
            return null;
        }

        // Null and empty strings both mean "leave unchanged", so these text fields cannot be
        // cleared through an update; Features and Limits are replaced whole whenever they are
        // non-null.
        if (!string.IsNullOrEmpty(dto.Name))
            existing.Name = dto.Name;
        if (!string.IsNullOrEmpty(dto.Domain))
            existing.Domain = dto.Domain;
        if (!string.IsNullOrEmpty(dto.Plan))
            existing.Plan = dto.Plan;
        if (!string.IsNullOrEmpty(dto.Status))
            existing.Status = dto.Status;
        if (dto.Features != null)
            existing.Features = dto.Features;
        if (dto.Limits != null)
            existing.Limits = dto.Limits;

        var result = await _repository.UpdateAsync(existing);
        if (result)
        {
            // Invalidate cache after successful update
            await _cache.RemoveAsync(CacheKeys.TenantByIdKey(existing.Id.ToString()));
        }
        // A failed save returns null, the same result as a missing tenant, and leaves the cache
        // entry in place.
        return result ? existing : null;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        var result = await _repository.DeleteAsync(id);
        if (result)
        {
            // Invalidate cache after successful delete
            await _cache.RemoveAsync(CacheKeys.TenantByIdKey(id));
        }
        return result;
    }
}
