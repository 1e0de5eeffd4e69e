/*
 * Builds dashboard figures from the orders, customers and products collections, using typed count
 * queries and raw MongoDB aggregation pipelines written as nested dictionaries. Most public
 * methods first look for a JSON copy in the "default" cache provider. On a miss they compute the
 * figure and store it for CacheTtlMinutes, while GetDashboardStatsAsync only computes and writes.
 * Aggregation rows come back as string-keyed dictionaries whose values pass through the SafeGet
 * helpers, which turn unrecognised types into zero or null. Cache errors are swallowed, so every
 * figure can still be computed from the database when no cache is reachable.
 */
using TorroZo.DTOs.Dashboard;
using TorroZo.Data.Platform;
using TorroZo.Restme;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Services.Platform.Biz.Dashboard;

/// <summary>
/// Holds no state besides the injected database and cache access, so its methods can be called
/// independently and in any order.
/// </summary>
public class DashboardService : IScopedService, IOEliteService
{
    private readonly PlatformDb _dbCentre;
    private readonly IRestme _restme;
    /// <summary>
    /// Lifetime of every cached dashboard entry, so a cached figure can be up to five minutes old.
    /// </summary>
    private const int CacheTtlMinutes = 5;

    public DashboardService(PlatformDb dbCentre, IRestme restme)
    {
        this._dbCentre = dbCentre;
        this._restme = restme;
    }

    public async Task<DashboardStatsDto> GetDashboardStatsAsync()
    {
        // Each count is its own database round trip, awaited one after another, and the result is
        // narrowed to int for the DTO.
        var totalProducts = (int)await this._dbCentre.GetQuery<TorroZo.Biz.Products.Product>().CountAsync();
        var totalCustomers = (int)await this._dbCentre.GetQuery<TorroZo.Biz.Customers.Customer>().CountAsync();
        var totalOrders = (int)await this._dbCentre.GetQuery<TorroZo.Biz.Orders.Order>().CountAsync();
        var pendingOrders = (int)await this._dbCentre.GetQuery<TorroZo.Biz.Orders.Order>().Query(x => x.Status == OrderStatus.Pending).CountAsync();

        // Revenue leaves out cancelled orders, while the order count above includes them.
        var totalRevenue = await GetTotalRevenueAsync();
        var lowStockProducts = await GetLowStockProductsAsync();

        var result = new DashboardStatsDto
        {
            TotalRevenue = totalRevenue,
            TotalOrders = totalOrders,
            TotalCustomers = totalCustomers,
            TotalProducts = totalProducts,
            PendingOrders = pendingOrders,
            LowStockProducts = lowStockProducts
        };

        // The result is written under "dashboard:stats", but this method never reads that key
        // first, so each call recomputes from the database.
        await this.TrySetCacheAsync("dashboard:stats", result, CacheTtlMinutes);
        return result;
    }

    public async Task<List<RevenueTrendDto>> GetRevenueTrendAsync(int days = 30)
    {
        // Out-of-range windows fall back to 30 before the cache key is built, so days = 0 and days
        // = 400 both use "dashboard:revenue-30".
        if (days < 1 || days > 365) days = 30;
        var cacheKey = $"dashboard:revenue-{days}";
        var cached = await this.TryGetFromCacheAsync<List<RevenueTrendDto>>(cacheKey);
        if (cached != null) return cached;

        // The window starts at exactly now minus the given days, not at midnight, so the earliest
        // day in the trend is usually partial.
        var fromDate = DateTime.UtcNow.AddDays(-days);
        var pipeline = new List<Dictionary<string, object>>
        {
            new()
            {
                // Filtering before grouping keeps orders outside the window, and cancelled orders
                // (as in the total revenue), out of the daily sums.
                ["$match"] = new Dictionary<string, object>
                {
                    ["CreatedAt"] = new Dictionary<string, object> { ["$gte"] = fromDate },
                    ["Status"] = new Dictionary<string, object> { ["$ne"] = OrderStatus.Cancelled.GetHashCode() }
                }
            },
            new()
            {
                ["$group"] = new Dictionary<string, object>
                {
                    ["_id"] = new Dictionary<string, object>
                    {
                        ["$dateToString"] = new Dictionary<string, object>
                        {
                            ["format"] = "%Y-%m-%d",
                            ["date"] = "$CreatedAt"
                        }
                    },
                    ["revenue"] = new Dictionary<string, object> { ["$sum"] = "$TotalAmount" }
                }
            },
            new()
            {
                ["$sort"] = new Dictionary<string, object> { ["_id"] = 1 }
            }
        };

        // Days with no qualifying orders form no group, so the list has gaps rather than zero
        // entries. The YYYY-MM-DD keys sort by text in date order.
        var results = await this._dbCentre.GetMongoDbCollection("orders").AggregateAsync(pipeline);
        var trend = results.Select(r => new RevenueTrendDto
        {
            Date = SafeGetDateTime(r["_id"])?.ToString("yyyy-MM-dd") ?? SafeGetString(r["_id"]) ?? string.Empty,
            Revenue = SafeGetDecimal(r["revenue"])
        }).ToList();

        await this.TrySetCacheAsync(cacheKey, trend, CacheTtlMinutes);
        return trend;
    }

    public async Task<List<OrderStatusBreakdownDto>> GetOrderStatusBreakdownAsync()
    {
        var cacheKey = "dashboard:order-status";
        var cached = await this.TryGetFromCacheAsync<List<OrderStatusBreakdownDto>>(cacheKey);
        if (cached != null) return cached;

        var pipeline = new List<Dictionary<string, object>>
        {
            new()
            {
                // Every order, cancelled ones included, is grouped by its stored Status value and
                // counted once.
                ["$group"] = new Dictionary<string, object>
                {
                    ["_id"] = "$Status",
                    ["count"] = new Dictionary<string, object> { ["$sum"] = 1 }
                }
            },
            new()
            {
                ["$sort"] = new Dictionary<string, object> { ["_id"] = 1 }
            }
        };

        var results = await this._dbCentre.GetMongoDbCollection("orders").AggregateAsync(pipeline);
        // The total is summed over the returned groups, so the percentages add up to about 100
        // after rounding.
        var totalCount = results.Sum(r => SafeGetLong(r["count"]));

        var breakdown = results.Select(r =>
        {
            var count = SafeGetLong(r["count"]);
            var statusInt = SafeGetLong(r["_id"]);
            // Values outside 0 to 5 map to the enum member with value 0. Several unknown statuses
            // can therefore produce rows with the same Status text.
            var status = (OrderStatus)((statusInt >= 0 && statusInt <= 5) ? statusInt : 0);
            return new OrderStatusBreakdownDto
            {
                Status = status.ToString(),
                Count = (int)count,
                Percentage = totalCount > 0 ? Math.Round((decimal)count / totalCount * 100, 2) : 0
            };
        }).ToList();

        await this.TrySetCacheAsync(cacheKey, breakdown, CacheTtlMinutes);
        return breakdown;
    }

    public async Task<List<TopProductsDto>> GetTopProductsAsync(int limit = 10)
    {
        // Out-of-range limits fall back to 10 before the cache key is built, so each accepted
        // limit gets its own entry.
        if (limit < 1 || limit > 100) limit = 10;
        var cacheKey = $"dashboard:top-products-{limit}";
        var cached = await this.TryGetFromCacheAsync<List<TopProductsDto>>(cacheKey);
        if (cached != null) return cached;

        var pipeline = new List<Dictionary<string, object>>
        {
            new()
            {
                // Cancelled orders sold nothing, as in the total revenue.
                ["$match"] = new Dictionary<string, object>
                {
                    ["Status"] = new Dictionary<string, object> { ["$ne"] = OrderStatus.Cancelled.GetHashCode() }
                }
            },
            new()
            {
                ["$unwind"] = "$Items"
            },
            new()
            {
                ["$group"] = new Dictionary<string, object>
                {
                    ["_id"] = "$Items.ProductId",
                    ["name"] = new Dictionary<string, object> { ["$first"] = "$Items.ProductName" },
                    ["quantitySold"] = new Dictionary<string, object> { ["$sum"] = "$Items.Quantity" },
                    ["revenue"] = new Dictionary<string, object> { ["$sum"] = "$Items.Total" }
                }
            },
            new()
            {
                ["$sort"] = new Dictionary<string, object> { ["quantitySold"] = -1 }
            },
            new()
            {
                ["$limit"] = limit
            }
        };

        var results = await this._dbCentre.GetMongoDbCollection("orders").AggregateAsync(pipeline);
        var topProducts = results.Select(r => new TopProductsDto
        {
            ProductId = SafeGetString(r["_id"]) ?? string.Empty,
            Name = SafeGetString(r["name"]) ?? string.Empty,
            QuantitySold = (int)SafeGetLong(r["quantitySold"]),
            Revenue = SafeGetDecimal(r["revenue"])
        }).ToList();

        await this.TrySetCacheAsync(cacheKey, topProducts, CacheTtlMinutes);
        return topProducts;
    }

    public async Task<List<CustomerGrowthDto>> GetCustomerGrowthAsync(int days = 30)
    {
        // Same clamping as the revenue trend: values outside 1 to 365 become 30 before the key is
        // built.
        if (days < 1 || days > 365) days = 30;
        var cacheKey = $"dashboard:customer-growth-{days}";
        var cached = await this.TryGetFromCacheAsync<List<CustomerGrowthDto>>(cacheKey);
        if (cached != null) return cached;

        var fromDate = DateTime.UtcNow.AddDays(-days);
        var pipeline = new List<Dictionary<string, object>>
        {
            new()
            {
                // A customer's CreatedAt counts as the sign-up date, and days without sign-ups
                // have no entry in the result.
                ["$match"] = new Dictionary<string, object>
                {
                    ["CreatedAt"] = new Dictionary<string, object> { ["$gte"] = fromDate }
                }
            },
            new()
            {
                ["$group"] = new Dictionary<string, object>
                {
                    ["_id"] = new Dictionary<string, object>
                    {
                        ["$dateToString"] = new Dictionary<string, object>
                        {
                            ["format"] = "%Y-%m-%d",
                            ["date"] = "$CreatedAt"
                        }
                    },
                    ["newCustomers"] = new Dictionary<string, object> { ["$sum"] = 1 }
                }
            },
            new()
            {
                ["$sort"] = new Dictionary<string, object> { ["_id"] = 1 }
            }
        };

        var results = await this._dbCentre.GetMongoDbCollection("customers").AggregateAsync(pipeline);
        var growth = results.Select(r => new CustomerGrowthDto
        {
            Date = SafeGetDateTime(r["_id"])?.ToString("yyyy-MM-dd") ?? SafeGetString(r["_id"]) ?? string.Empty,
            NewCustomers = (int)SafeGetLong(r["newCustomers"])
        }).ToList();

        await this.TrySetCacheAsync(cacheKey, growth, CacheTtlMinutes);
        return growth;
    }

    public async Task<List<DashboardOrderDto>> GetRecentOrdersAsync(int limit = 5)
    {
        // Each distinct limit is cached under its own key.
        var cacheKey = $"dashboard:recent-orders-{limit}";
        var cached = await this.TryGetFromCacheAsync<List<DashboardOrderDto>>(cacheKey);
        if (cached != null) return cached;

        var pipeline = new List<Dictionary<string, object>>
        {
            new()
            {
                // Sorting newest first and then limiting keeps only the latest orders before
                // projecting the fields the DTO reads.
                ["$sort"] = new Dictionary<string, object> { ["CreatedAt"] = -1 }
            },
            new()
            {
                ["$limit"] = limit
            },
            new()
            {
                ["$project"] = new Dictionary<string, object>
                {
                    ["_id"] = 1,
                    ["totalAmount"] = "$TotalAmount",
                    ["status"] = "$Status",
                    ["createdAt"] = "$CreatedAt",
                    ["customerFirstName"] = "$CustomerFirstName",
                    ["customerLastName"] = "$CustomerLastName"
                }
            }
        };

        var results = await this._dbCentre.GetMongoDbCollection("orders").AggregateAsync(pipeline);
        var recentOrders = results.Select(r =>
        {
            var firstName = SafeGetString(r["customerFirstName"]) ?? string.Empty;
            var lastName = SafeGetString(r["customerLastName"]) ?? string.Empty;
            // Whichever name part is present is used. With both, they are joined by a space, so
            // "Ann" and "Lee" become "Ann Lee", and with neither the name is empty.
            var customerName = string.IsNullOrEmpty(lastName) ? firstName : string.IsNullOrEmpty(firstName) ? lastName : $"{firstName} {lastName}".Trim();

            return new DashboardOrderDto
            {
                Id = SafeGetString(r["_id"]) ?? string.Empty,
                CustomerName = customerName,
                TotalAmount = SafeGetDecimal(r["totalAmount"]),
                CreatedAt = SafeGetDateTime(r["createdAt"]) ?? DateTime.MinValue,
                Status = SafeGetString(r["status"]) ?? string.Empty
            };
        }).ToList();

        await this.TrySetCacheAsync(cacheKey, recentOrders, CacheTtlMinutes);
        return recentOrders;
    }

    public async Task<DashboardAnalyticsDto> GetAnalyticsAsync()
    {
        var cacheKey = "dashboard:analytics";
        var cached = await this.TryGetFromCacheAsync<DashboardAnalyticsDto>(cacheKey);
        if (cached != null) return cached;

        // These counts stay long. Only the pending and cancelled counts are cast to int when the
        // DTO is filled.
        var totalOrders = await this._dbCentre.GetQuery<TorroZo.Biz.Orders.Order>().CountAsync();
        var pendingOrders = await this._dbCentre.GetQuery<TorroZo.Biz.Orders.Order>().Query(x => x.Status == OrderStatus.Pending).CountAsync();
        var cancelledOrders = await this._dbCentre.GetQuery<TorroZo.Biz.Orders.Order>().Query(x => x.Status == OrderStatus.Cancelled).CountAsync();
        var totalRevenue = await GetTotalRevenueAsync();
        // Revenue excludes cancelled orders, and so does the divisor. For example, 900 revenue over
        // 10 orders, one of them cancelled, gives 100. With no such orders the average is 0.
        var averageOrderValue = totalOrders > cancelledOrders ? totalRevenue / (totalOrders - cancelledOrders) : 0;

        var result = new DashboardAnalyticsDto
        {
            TotalOrders = totalOrders,
            TotalRevenue = totalRevenue,
            PendingOrders = (int)pendingOrders,
            CancelledOrders = (int)cancelledOrders,
            AverageOrderValue = averageOrderValue
        };

        await this.TrySetCacheAsync(cacheKey, result, CacheTtlMinutes);
        return result;
    }

    private async Task<decimal> GetTotalRevenueAsync()
    {
        var pipeline = new List<Dictionary<string, object>>
        {
            new()
            {
                // Every order except cancelled ones counts toward revenue. The other revenue
                // figures in this class use the same filter.
                ["$match"] = new Dictionary<string, object>
                {
                    ["Status"] = new Dictionary<string, object> { ["$ne"] = OrderStatus.Cancelled.GetHashCode() }
                }
            },
            new()
            {
                ["$group"] = new Dictionary<string, object>
                {
                    ["_id"] = (object?)null,
                    ["totalRevenue"] = new Dictionary<string, object> { ["$sum"] = "$TotalAmount" }
                }
            }
        };

        var results = await this._dbCentre.GetMongoDbCollection("orders").AggregateAsync(pipeline);
        // An empty result, for example with no non-cancelled orders, returns 0. A missing
        // totalRevenue field also ends as 0 through SafeGetDecimal.
        return results.Count > 0 ? SafeGetDecimal(results[0].TryGetValue("totalRevenue", out var val) ? val : null) : 0;
    }

    private async Task<int> GetLowStockProductsAsync()
    {
        var filter = new Dictionary<string, object>
        {
            ["StockQuantity"] = new Dictionary<string, object> { ["$lte"] = 10 }
        };

        // Products with StockQuantity of 10 or less count as low stock, zero and negatives
        // included. Documents without that field do not match $lte.
        return (int)await this._dbCentre.GetMongoDbCollection("products").CountDocumentsAsync(filter);
    }

    /// <summary>
    /// Only an actual DateTime passes through. Date text is not parsed and gives null.
    /// </summary>
    private static DateTime? SafeGetDateTime(object value) => value is DateTime dt ? dt : null;

    /// <summary>
    /// Maps the numeric types a database row may hold to decimal. Null and any other type become 0,
    /// so a missing amount reads as zero.
    /// </summary>
    private static decimal SafeGetDecimal(object value) =>
        value switch
        {
            decimal d => d,
            long l => l,
            double db => (decimal)db,
            int i => i,
            _ => 0
        };

    /// <summary>
    /// Doubles are truncated toward zero, so 2.9 becomes 2. Null and other types give 0.
    /// </summary>
    private static long SafeGetLong(object value) =>
        value switch
        {
            long l => l,
            int i => i,
            double d => (long)d,
            _ => 0
        };

    /// <summary>
    /// Null stays null, and non-string values such as an id object use their ToString text.
    /// </summary>
    private static string? SafeGetString(object value) => value as string ?? value?.ToString();

    private async Task<T?> TryGetFromCacheAsync<T>(string key) where T : class
    {
        try
        {
            // The provider is looked up by the name "default" on each call. When none is
            // registered, the caller falls through to the database.
            var cache = this._restme.GetProvider<ICacheProvider>("default");
            if (cache == null) return null;

            var json = await cache.GetAsync<string>(key);
            // An empty entry counts as a miss. Any failure while reading or deserializing also
            // returns null, so a bad entry is recomputed instead of surfacing an error.
            return string.IsNullOrEmpty(json) ? null : System.Text.Json.JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return null;
        }
    }

    private async Task TrySetCacheAsync<T>(string key, T value, int ttlMinutes)
    {
        try
        {
            var cache = this._restme.GetProvider<ICacheProvider>("default");
            if (cache == null) return;

            // Values are stored as JSON text so TryGetFromCacheAsync can read them back with the
            // same serializer into the same type.
            var json = System.Text.Json.JsonSerializer.Serialize(value);
            await cache.SetAsync(key, json, TimeSpan.FromMinutes(ttlMinutes));
        }
        catch
        {
            // Cache operation failed, but we can continue without caching
        }
    }
}
