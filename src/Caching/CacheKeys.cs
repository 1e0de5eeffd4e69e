/*
 * Builds the cache key strings used across the platform. Each entity has a prefix constant ending
 * in a colon, and a matching method appends one id or value to it, so product id "7" yields
 * "product:7". The tenant-scoped overloads delegate to CacheKeyFormat.Compose with a tenant
 * segment, and NormalizeCustomerEmail gives the form emails are keyed by. CacheOptions carries the
 * provider name, the prefix PlatformCacheService puts in front of every key, and the default
 * expiry.
 */
namespace TorroZo.Services.Platform.Caching;

public static class CacheKeys
{
    /// <summary>
    /// Each prefix ends in ':' and the prefixes differ before that colon ("product:" against
    /// "product_sku:"), so keys from different lookups cannot collide.
    /// </summary>
    public const string ProductById             = "product:";
    public const string ProductBySku            = "product_sku:";
    public const string ProductByCategoryId     = "product_category:";

    public const string OrderById               = "order:";
    public const string OrderByOrderNumber      = "order_number:";
    public const string OrderByCustomerId       = "order_customer:";

    public const string CustomerById            = "customer:";
    public const string CustomerByEmail         = "customer_email:";
    public const string CustomerByPhone         = "customer_phone:";

    public const string CategoryById            = "category:";
    public const string CategoryByName          = "category_name:";
    public const string CategoryByParentId      = "category_parent:";

    public const string MerchantById            = "merchant:";
    public const string MerchantByEmail         = "merchant_email:";

    public const string InventoryByProductId    = "inventory_product:";

    public const string PaymentByOrderId        = "payment_order:";

    public const string TenantById              = "tenant:";

    public const string DashboardRecentOrders   = "dashboard_recent_orders:";

    /// <summary>
    /// These overloads do no escaping or normalising: an id containing ':' is appended as it is,
    /// and a null id yields the bare prefix, because string concatenation treats null as empty.
    /// </summary>
    public static string ProductByIdKey(string productId)                   => ProductById         + productId;
    public static string ProductBySkuKey(string sku)                         => ProductBySku       + sku;
    public static string ProductByCategoryIdKey(string categoryId)           => ProductByCategoryId + categoryId;

    public static string OrderByIdKey(string orderId)                        => OrderById         + orderId;
    public static string OrderByOrderNumberKey(string orderNumber)           => OrderByOrderNumber + orderNumber;
    public static string OrderByCustomerIdKey(string customerId)           => OrderByCustomerId + customerId;

    public static string CustomerByIdKey(string customerId)                 => CustomerById       + customerId;
    public static string CustomerByEmailKey(string email)                    => CustomerByEmail     + email;
    public static string CustomerByPhoneKey(string phone)                    => CustomerByPhone     + phone;

    public static string CategoryByIdKey(string categoryId)                 => CategoryById       + categoryId;
    public static string CategoryByNameKey(string name)                     => CategoryByName     + name;
    public static string CategoryByParentIdKey(string parentId)             => CategoryByParentId + parentId;

    public static string MerchantByIdKey(string merchantId)                 => MerchantById        + merchantId;
    public static string MerchantByEmailKey(string email)                    => MerchantByEmail     + email;

    public static string InventoryByProductIdKey(string productId)          => InventoryByProductId + productId;

    public static string PaymentByOrderIdKey(string orderId)                => PaymentByOrderId    + orderId;

    public static string TenantByIdKey(string tenantId)                     => TenantById          + tenantId;

    /// <summary>The tenant-scoped keys: for tenant "t1" and customer "42", "customer:t1:42".</summary>
    public static string CustomerByIdKey(CacheTenantSegment tenant, string customerId)       => CacheKeyFormat.Compose(CustomerById, tenant, customerId);
    public static string CustomerByEmailKey(CacheTenantSegment tenant, string normalizedEmail) => CacheKeyFormat.Compose(CustomerByEmail, tenant, normalizedEmail);
    /// <summary>
    /// The dashboard key has no id part, so each tenant has a single recent-orders entry.
    /// </summary>
    public static string DashboardRecentOrdersKey(CacheTenantSegment tenant)                 => CacheKeyFormat.Compose(DashboardRecentOrders, tenant);

    /// <summary>An email as it is keyed: trimmed and lower-cased; empty for none.</summary>
    public static string NormalizeCustomerEmail(string? email)               => (email ?? string.Empty).Trim().ToLowerInvariant();
}

/// <summary>
/// Settings read by PlatformCacheService: the name of the cache provider to resolve, the key
/// prefix, and the expiry used when a caller passes none. A null or empty KeyPrefix leaves keys
/// unprefixed.
/// </summary>
public class CacheOptions
{
    public string CacheProviderName { get; set; } = "redis";
    public string KeyPrefix { get; set; } = "helios_core";
    /// <summary>
    /// Sent to the provider as whole seconds, so any fraction of a second is dropped.
    /// </summary>
    public TimeSpan DefaultExpiry { get; set; } = TimeSpan.FromMinutes(30);
}
