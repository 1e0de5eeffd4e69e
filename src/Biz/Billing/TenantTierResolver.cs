/*
 * Returns a tenant's plan name from the tenant store and keeps each answer in the memory cache for
 * a fixed 60 seconds. A blank id returns null without touching cache or store. Otherwise a cache
 * hit is returned directly, and a miss reads the tenant, caches its plan and returns it.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Billing;

/// <summary>
/// Resolves a tenant's current plan from the platform tenant store and short-lived-caches it, giving downstream
/// enforcement paths a cheap per-request plan lookup without knowing the backend lookup strategy.
/// </summary>
/// <remarks>
/// <para>
/// <b>Cache invalidation policy.</b> The plan is read-through cached with a short <see cref="CacheSeconds"/>-second
/// TTL and <em>no</em> explicit invalidation. The trade-off is that after a tier change the resolver can serve
/// the previous plan for up to <see cref="CacheSeconds"/> seconds; the short TTL keeps that staleness window bounded.
/// If exact-consistency invalidation is ever needed, replace this TTL window with an explicit evict hook on the
/// tenant write path rather than lengthening the TTL.
/// </para>
/// </remarks>
public sealed class TenantTierResolver : ITenantTierResolver, IScopedService, IOEliteService
{
    /// <summary>
    /// The fixed cache lifetime, in seconds, of a resolved plan — the bounded staleness window after a tier change
    /// during which the previous plan may still be served (see the class remarks for the no-invalidation policy).
    /// </summary>
    public const int CacheSeconds = 60;

    /// <summary>
    /// Computed once from CacheSeconds, so every entry gets the same absolute lifetime measured
    /// from when it was written.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(CacheSeconds);

    private readonly ITenantRepository _tenants;
    private readonly IMemoryCache _cache;

    /// <summary>Creates the resolver over the platform tenant store and the memory cache.</summary>
    public TenantTierResolver(ITenantRepository tenants, IMemoryCache cache)
    {
        _tenants = tenants ?? throw new ArgumentNullException(nameof(tenants));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <inheritdoc />
    public async Task<string?> GetPlanAsync(string? tenantId, CancellationToken cancellationToken = default)
    {
        if (!TenantScopeValue.IsPresent(tenantId))
        {
            return null;
        }

        var key = CacheKey(tenantId);
        // The typed TryGetValue returns true for a stored null, so a cached 'no plan' answer is
        // served like any other without another store read.
        if (_cache.TryGetValue<string?>(key, out var cached))
        {
            return cached;
        }

        var tenant = await _tenants.GetByIdAsync(tenantId).ConfigureAwait(false);
        // A missing tenant and a tenant with no plan both give null. Both are cached below, so an
        // unknown id reaches the store at most once per window.
        var plan = tenant?.Plan;

        // Concurrent misses for the same key can each query the store; the last Set wins and
        // restarts the 60-second window for that key.
        _cache.Set(key, plan, CacheDuration);
        return plan;
    }

    /// <summary>The cache key for a tenant's resolved plan.</summary>
    internal static string CacheKey(string tenantId) => "tenant-plan:" + tenantId;
}
