/*
 * Gives each entity type a cache key namespace and a time-to-live, and removes cached entries by
 * key through PlatformCacheService. A key is the entity name followed by the non-empty parts,
 * joined with ':'. A TTL comes from a per-type override table first and a built-in table second.
 * The extension methods fix the key shapes for common lookups, such as "order:number:<n>".
 */
using TorroZo.Biz.Products;
using TorroZo.Biz.Orders;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Categories;
using TorroZo.Biz.Merchants;
using TorroZo.Biz.Inventory;
using TorroZo.Biz.Payments;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace TorroZo.Services.Platform.Caching;

public class CacheStrategyService : ICacheStrategy, ISingletonService
{
    private readonly PlatformCacheService _cacheService;
    private readonly ILogger<CacheStrategyService> _logger;
    /// <summary>
    /// Filled by RegisterTtl and checked first in GetTtl; the class is a singleton, so one table
    /// serves every caller, and the concurrent dictionary lets registrations and reads run on
    /// different threads.
    /// </summary>
    private readonly ConcurrentDictionary<Type, TimeSpan> _ttlOverrides;

    public CacheStrategyService(
        PlatformCacheService cacheService,
        ILogger<CacheStrategyService> logger)
    {
        _cacheService = cacheService;
        _logger = logger;
        _ttlOverrides = new ConcurrentDictionary<Type, TimeSpan>();
    }

    public string GetKey<T>(params string[] keyParts)
    {
        var entityName = GetEntityName<T>();
        // Null or empty parts are dropped, so GetKey<Order>("number", "") gives "order:number" and
        // not "...:number:". PlatformCacheService adds its configured prefix, as it does to the
        // CacheKeys keys.
        var allParts = new[] { entityName }.Concat(keyParts).Where(p => !string.IsNullOrEmpty(p));
        return string.Join(":", allParts);
    }

    public TimeSpan GetTtl<T>()
    {
        var type = typeof(T);

        // An override wins over the table below, so after RegisterTtl<Order>(2 minutes) an Order
        // gets 2 minutes instead of 15.
        if (_ttlOverrides.TryGetValue(type, out var ttl))
            return ttl;

        // Types not listed fall back to 30 minutes; InventoryItem is the shortest at 5 minutes and
        // Customer the longest at 60.
        return type switch
        {
            _ when type == typeof(Product) => TimeSpan.FromMinutes(30),
            _ when type == typeof(Order) => TimeSpan.FromMinutes(15),
            _ when type == typeof(Customer) => TimeSpan.FromMinutes(60),
            _ when type == typeof(Category) => TimeSpan.FromMinutes(30),
            _ when type == typeof(Merchant) => TimeSpan.FromMinutes(30),
            _ when type == typeof(InventoryItem) => TimeSpan.FromMinutes(5),
            _ when type == typeof(Payment) => TimeSpan.FromMinutes(15),
            _ => TimeSpan.FromMinutes(30)
        };
    }

    public async Task InvalidateAsync<T>(string partialKey)
    {
        var entityName = GetEntityName<T>();
        // For Order and partialKey "A1" the pattern is "order:A1:*".
        var searchPrefix = $"{entityName}:{partialKey}";

        // Failures are logged as warnings and not rethrown, so invalidation never interrupts the
        // caller's write.
        try
        {
            // The exact key is removed first, then the key passed on includes a "*" wildcard.
            await _cacheService.RemoveAsync(searchPrefix);
            await _cacheService.RemoveAsync(searchPrefix + ":*");
            _logger.LogDebug("Invalidated cache entries matching pattern: {Pattern}", searchPrefix);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to invalidate cache for pattern: {Pattern}", searchPrefix);
        }
    }

    public async Task InvalidateAllAsync<T>()
    {
        var entityName = GetEntityName<T>();
        // For Product this passes "product:*", and PlatformCacheService adds its prefix before
        // handing the key to the provider's remove.
        var searchPrefix = $"{entityName}:*";

        try
        {
            await _cacheService.RemoveAsync(searchPrefix);
            _logger.LogDebug("Invalidated all cache entries for entity: {Entity}", entityName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to invalidate all cache for entity: {Entity}", entityName);
        }
    }

    /// <summary>
    /// Takes effect for later GetTtl&lt;T&gt; calls; registering the same type again replaces the
    /// earlier value.
    /// </summary>
    public void RegisterTtl<T>(TimeSpan ttl)
    {
        _ttlOverrides[typeof(T)] = ttl;
        _logger.LogDebug("Registered TTL override for {EntityType}: {Ttl}", typeof(T).Name, ttl);
    }

    /// <summary>
    /// These names are the key namespaces used by GetKey and by both invalidate methods;
    /// InventoryItem maps to "inventory", and any unlisted type uses its class name in lower case.
    /// </summary>
    public string GetEntityName<T>()
    {
        var type = typeof(T);

        return type switch
        {
            _ when type == typeof(Product) => "product",
            _ when type == typeof(Order) => "order",
            _ when type == typeof(Customer) => "customer",
            _ when type == typeof(Category) => "category",
            _ when type == typeof(Merchant) => "merchant",
            _ when type == typeof(InventoryItem) => "inventory",
            _ when type == typeof(Payment) => "payment",
            _ => type.Name.ToLowerInvariant()
        };
    }
}

/// <summary>
/// Some shapes here differ from CacheKeys: OrderByNumberKey gives "order:number:A1", while
/// CacheKeys.OrderByOrderNumberKey gives "order_number:A1", so the two never address the same
/// entry; plain id keys such as "product:7" do match.
/// </summary>
public static class CacheStrategyExtensions
{
    public static string ProductKey(this ICacheStrategy strategy, string productId) =>
        strategy.GetKey<Product>(productId);

    public static string OrderKey(this ICacheStrategy strategy, string orderId) =>
        strategy.GetKey<Order>(orderId);

    public static string OrderByNumberKey(this ICacheStrategy strategy, string orderNumber) =>
        strategy.GetKey<Order>("number", orderNumber);

    public static string CustomerKey(this ICacheStrategy strategy, string customerId) =>
        strategy.GetKey<Customer>(customerId);

    public static string CustomerByEmailKey(this ICacheStrategy strategy, string email) =>
        strategy.GetKey<Customer>("email", email);

    public static string CategoryKey(this ICacheStrategy strategy, string categoryId) =>
        strategy.GetKey<Category>(categoryId);

    public static string MerchantKey(this ICacheStrategy strategy, string merchantId) =>
        strategy.GetKey<Merchant>(merchantId);

    /// <summary>
    /// Keyed by product id under the "inventory" namespace, for example "inventory:7", which
    /// differs from CacheKeys' "inventory_product:7".
    /// </summary>
    public static string InventoryKey(this ICacheStrategy strategy, string productId) =>
        strategy.GetKey<InventoryItem>(productId);

    public static string PaymentKey(this ICacheStrategy strategy, string orderId) =>
        strategy.GetKey<Payment>(orderId);
}
