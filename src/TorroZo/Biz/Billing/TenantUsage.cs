using TorroZo.Biz.Orders;
using TorroZo.Biz.Products;
using TorroZo.Biz.Users;
using TorroZo.Data.Platform;

namespace TorroZo.Biz.Billing;

/// <summary>A tenant's measured usage of one dimension, or why it cannot be measured.</summary>
public sealed record TenantUsage(bool IsKnown, decimal Value, string? UnavailableReason)
{
    public static TenantUsage Known(decimal value) => new(true, value, null);

    public static TenantUsage Unavailable(string reason) => new(false, 0m, reason);
}

/// <summary>Measures what a tenant uses of each entitlement dimension.</summary>
public interface ITenantUsageRepository
{
    Task<TenantUsage> GetUsageAsync(string tenantId, EntitlementKind kind, CancellationToken cancellationToken = default);
}

/// <summary>Counts the tenant's stored products, orders and users (those whose Region is the tenant).</summary>
public sealed class TenantUsageRepository(PlatformDb db) : ITenantUsageRepository, IScopedService
{
    public async Task<TenantUsage> GetUsageAsync(string tenantId, EntitlementKind kind, CancellationToken cancellationToken = default)
        => kind switch
        {
            EntitlementKind.Products => TenantUsage.Known(await db.GetQuery<Product>().Where(e => e.Region == tenantId).CountAsync()),
            EntitlementKind.Orders => TenantUsage.Known(await db.GetQuery<Order>().Where(e => e.Region == tenantId).CountAsync()),
            EntitlementKind.Users => TenantUsage.Known(await db.GetQuery<User>().Where(e => e.Region == tenantId).CountAsync()),
            _ => TenantUsage.Unavailable($"Usage for '{kind}' is not metered in the store.")
        };
}
