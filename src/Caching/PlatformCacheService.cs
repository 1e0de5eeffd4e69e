/*
 * Wraps a named cache provider obtained from the Restme registry, prefixing every key and turning
 * cache failures into logged warnings so callers keep working when the cache fails. GetOrSetAsync
 * reads through the cache: a hit is returned, and a miss runs the factory and stores any non-null
 * result. SetAsync, GetAsync and RemoveAsync each map to a single provider call.
 */
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Caching;

public class PlatformCacheService : IPlatformCacheService, ISingletonService
{
    private readonly ICacheProvider _cacheProvider;
    private readonly TimeSpan _defaultExpiry;
    private readonly string _keyPrefix;
    private readonly ILogger<PlatformCacheService> _logger;
    private readonly IRestme _restme;

    public PlatformCacheService(
        ILogger<PlatformCacheService> logger,
        IRestme restme,
        CacheOptions cacheOptions)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _restme = restme ?? throw new ArgumentNullException(nameof(restme));
        // The provider is resolved once, by the configured name, and since the service is a
        // singleton every caller shares it.
        _cacheProvider = restme.GetProvider<ICacheProvider>(cacheOptions.CacheProviderName);
        _keyPrefix = cacheOptions.KeyPrefix;
        _defaultExpiry = cacheOptions.DefaultExpiry;
    }

    public async Task<T?> GetOrSetAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? expiry = null) where T : class
    {
        var fullKey = GetFullKey(key);

        try
        {
            var cached = await _cacheProvider.FindmeAsync<T>(fullKey);
            if (cached != null)
                return cached;

            // A null result is not stored, so a missing entity goes through the factory on every
            // call.
            var value = await factory();
            if (value != null)
                await SetAsync(key, value, expiry ?? _defaultExpiry);

            return value;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cache operation failed for key: {Key}, falling back to factory", fullKey);
            // When the cache read throws, the value comes straight from the factory and is not
            // cached.
            return await factory();
        }
    }

    public async Task<T?> GetAsync<T>(string key) where T : class
    {
        var fullKey = GetFullKey(key);

        try
        {
            return await _cacheProvider.FindmeAsync<T>(fullKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get cached value for key: {Key}", fullKey);
            // A read failure looks the same as a miss to the caller.
            return null;
        }
    }

    public async Task SetAsync<T>(string key, T value, TimeSpan? expiry = null) where T : class
    {
        var fullKey = GetFullKey(key);
        var actualExpiry = expiry ?? _defaultExpiry;

        try
        {
            // Expiry is truncated to whole seconds, so 90.7 seconds becomes 90.
            await _cacheProvider.CachemeAsync(fullKey, value, (int)actualExpiry.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cache value for key: {Key}", fullKey);
        }
    }

    public async Task RemoveAsync(string key)
    {
        var fullKey = GetFullKey(key);

        try
        {
            await _cacheProvider.RemoveAsync(fullKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove cache key: {Key}", fullKey);
        }
    }

    private string GetFullKey(string key)
    {
        // With the prefix "app", the key "tenant:5" becomes "app:tenant:5"; a null or empty prefix
        // leaves keys unchanged.
        return string.IsNullOrEmpty(_keyPrefix) 
            ? key 
            : $"{_keyPrefix}:{key}";
    }
}
