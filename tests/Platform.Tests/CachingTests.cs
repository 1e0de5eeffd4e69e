/*
 * Tests the platform cache service, the per-entity cache strategy and the key format helpers. The
 * service tests rely on cache-aside behaviour: GetOrSetAsync calls the loader only on a miss and
 * stores non-null results. The strategy tests tie entity types to key prefixes, TTLs and
 * invalidation scope, and the format tests check that composed keys escape separators and split
 * back into their original segments.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Inventory;
using TorroZo.Biz.Orders;
using TorroZo.Biz.Products;
using TorroZo.Services.Platform.Caching;

namespace Platform.Tests;

public class CachingTests
{
    /// <summary>
    /// A minimal record for the cache to store and return, independent of any business entity.
    /// </summary>
    private sealed record Item(string Name);

    [Fact]
    public async Task Cache_aside_loads_once_then_serves_the_cached_value_until_removed()
    {
        var cache = PlatformTestHost.Start().GetRequiredService<IPlatformCacheService>();
        var key = CacheKeys.ProductByIdKey(Guid.NewGuid().ToString());
        var loads = 0;
        // Each call bumps loads, so the returned name shows which load produced a cached value.
        Task<Item?> Load() => Task.FromResult<Item?>(new Item($"load {++loads}"));

        Assert.Equal("load 1", (await cache.GetOrSetAsync(key, Load))!.Name);
        Assert.Equal("load 1", (await cache.GetOrSetAsync(key, Load))!.Name);
        Assert.Equal("load 1", (await cache.GetAsync<Item>(key))!.Name);

        await cache.RemoveAsync(key);

        Assert.Null(await cache.GetAsync<Item>(key));
        // After removal the next GetOrSetAsync misses and runs the loader again, giving "load 2".
        Assert.Equal("load 2", (await cache.GetOrSetAsync(key, Load))!.Name);
    }

    [Fact]
    public async Task Cache_aside_never_caches_a_missing_value_and_falls_back_to_the_loader_when_redis_is_down()
    {
        var cache = PlatformTestHost.Start().GetRequiredService<IPlatformCacheService>();
        // This host points its Redis connection at an endpoint where nothing listens, to observe
        // behaviour with the cache down.
        var down = PlatformTestHost.Start(("torrozo:data:redis:platform", "127.0.0.1:1"))
            .GetRequiredService<IPlatformCacheService>();
        var key = Guid.NewGuid().ToString();
        var loads = 0;

        await cache.GetOrSetAsync(key, () => { loads++; return Task.FromResult<Item?>(null); });
        await cache.GetOrSetAsync(key, () => { loads++; return Task.FromResult<Item?>(null); });
        var loaded = await down.GetOrSetAsync(key, () => Task.FromResult<Item?>(new Item("from store")));

        // Both calls ran the loader because a null result is never stored, so nothing turns into a
        // cached miss.
        Assert.Equal(2, loads);
        Assert.Equal("from store", loaded!.Name);
        // The down cache still served the loader's value but could not store it, so a plain read
        // finds nothing.
        Assert.Null(await down.GetAsync<Item>(key));
    }

    [Fact]
    public async Task Strategy_keys_ttls_and_invalidation_follow_the_entity_type()
    {
        var services = PlatformTestHost.Start();
        var strategy = services.GetRequiredService<ICacheStrategy>();
        var cache = services.GetRequiredService<IPlatformCacheService>();
        var orderId = Guid.NewGuid().ToString();

        Assert.Equal(CacheKeys.OrderByIdKey(orderId), strategy.OrderKey(orderId));
        // An empty trailing part adds no segment, giving "order:number" rather than
        // "order:number:".
        Assert.Equal("order:number", strategy.GetKey<Order>("number", ""));
        Assert.Equal("inventory:p1", strategy.InventoryKey("p1"));
        Assert.Equal("item:x", strategy.GetKey<Item>("x"));
        Assert.Equal(TimeSpan.FromMinutes(5), strategy.GetTtl<InventoryItem>());
        // Types with no registered TTL, such as Item, get 30 minutes, while InventoryItem is set
        // to 5 minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), strategy.GetTtl<Item>());
        strategy.RegisterTtl<Product>(TimeSpan.FromSeconds(7));
        // RegisterTtl replaces the TTL for later GetTtl calls on the same strategy.
        Assert.Equal(TimeSpan.FromSeconds(7), strategy.GetTtl<Product>());

        await cache.SetAsync(strategy.OrderKey(orderId), new Item("order"));
        await cache.SetAsync(strategy.ProductKey(orderId), new Item("product"));
        await cache.SetAsync(CacheKeys.CustomerByIdKey(orderId), new Item("customer"));
        // Invalidating one customer removes that customer's key.
        await strategy.InvalidateAsync<Customer>(orderId);
        Assert.Null(await cache.GetAsync<Item>(CacheKeys.CustomerByIdKey(orderId)));
        // Invalidating all orders clears the order key but leaves the product key stored under the
        // same id.
        await strategy.InvalidateAllAsync<Order>();

        Assert.Null(await cache.GetAsync<Item>(strategy.OrderKey(orderId)));
        Assert.NotNull(await cache.GetAsync<Item>(strategy.ProductKey(orderId)));
    }

    [Fact]
    public void Composed_keys_split_back_into_exactly_their_segments()
    {
        var tenant = CacheTenantSegment.From("t:1");
        var key = CacheKeyFormat.Compose("user:", tenant, @"a:b\c", "");
        var list = CacheKeyFormat.ComposeListToken(["a,b", "c"]);

        // Colons in segments become "\:" and backslashes become "\\", and the empty last segment
        // leaves a trailing colon, so "t:1" and "a:b\c" stay distinguishable from separators.
        Assert.Equal(@"user:t\:1:a\:b\\c:", key);
        Assert.Equal(["t:1", @"a:b\c", ""], CacheKeyFormat.Split("user:", key));
        // List tokens keep item order, so the same items in another order make a different token.
        Assert.NotEqual(list, CacheKeyFormat.ComposeListToken(["c", "a,b"]));
        // The list token survives a round trip: ComposeGlobal adds only the prefix, Split yields
        // one segment and SplitListToken restores ["a,b", "c"].
        Assert.Equal(["a,b", "c"], CacheKeyFormat.SplitListToken(
            CacheKeyFormat.Split("p:", CacheKeyFormat.ComposeGlobal("p:", list)).Single()));
        Assert.Equal("p:x", CacheKeyFormat.ComposeGlobal("p:", "x"));
    }

    [Fact]
    public void Malformed_keys_and_segments_are_refused()
    {
        Assert.Throws<ArgumentException>(() => CacheTenantSegment.From(" "));
        Assert.False(CacheTenantSegment.TryFrom(null, out _));
        // A trailing lone backslash has nothing to escape and is refused as malformed.
        Assert.Throws<FormatException>(() => CacheKeyFormat.Unescape(@"a\"));
        // An unescaped colon inside a single segment is refused, since it would read as a
        // separator.
        Assert.Throws<FormatException>(() => CacheKeyFormat.Unescape("a:b"));
        Assert.Throws<FormatException>(() => CacheKeyFormat.UnescapeListItem("a,b"));
        // Splitting with a prefix the key does not start with is a format error, not an empty
        // result.
        Assert.Throws<FormatException>(() => CacheKeyFormat.Split("user:", "order:1"));
        Assert.Throws<ArgumentException>(() => CacheKeyFormat.ComposeListToken(["a", ""]));
        // The cast makes null one segment of the params array rather than the array itself, so the
        // null segment is what gets refused.
        Assert.Throws<ArgumentNullException>(() => CacheKeyFormat.Compose("p:", CacheTenantSegment.From("t"), "a", (string)null!));
    }
}
