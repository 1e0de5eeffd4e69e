/*
 * Stand-in for the Restme data-access framework (not available here): its cache provider, handing
 * on to a real Redis server through StackExchange.Redis. Values are stored as JSON strings.
 */
using System.Text.Json;
using StackExchange.Redis;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Restme;

/// <summary>
/// <see cref="ICacheProvider"/> over Redis. The connection is opened on first use.
/// </summary>
public sealed class RedisCacheProvider : ICacheProvider
{
    private readonly Lazy<ConnectionMultiplexer> _connection;

    public RedisCacheProvider(string connectionString)
    {
        // A failed connect is not remembered, so the next call tries again.
        _connection = new Lazy<ConnectionMultiplexer>(
            () => ConnectionMultiplexer.Connect(connectionString), LazyThreadSafetyMode.PublicationOnly);
    }

    private IDatabase Db => _connection.Value.GetDatabase();

    public async Task<T?> FindmeAsync<T>(object key, bool bypassCache = false, bool loadOnMiss = true,
        T? fallback = null, Func<Task<T?>>? onMiss = null) where T : class
    {
        var cached = bypassCache ? null : await GetAsync<T>(KeyOf(key));
        if (cached != null)
            return cached;
        return loadOnMiss && onMiss != null ? await onMiss() : fallback;
    }

    public Task CachemeAsync<T>(object key, T value, int? expirySeconds = null)
        => expirySeconds is int seconds
            ? SetAsync(KeyOf(key), value, TimeSpan.FromSeconds(seconds))
            : Db.StringSetAsync(KeyOf(key), JsonSerializer.Serialize(value));

    public async Task<T?> GetAsync<T>(string key)
    {
        var json = await Db.StringGetAsync(key);
        return json.IsNullOrEmpty ? default : JsonSerializer.Deserialize<T>(json.ToString());
    }

    public Task SetAsync<T>(string key, T value, TimeSpan expiry)
        => Db.StringSetAsync(key, JsonSerializer.Serialize(value), expiry);

    public async Task RemoveAsync(string key)
    {
        if (!key.Contains('*'))
        {
            await Db.KeyDeleteAsync(key);
            return;
        }

        foreach (var endpoint in _connection.Value.GetEndPoints())
        {
            await foreach (var match in _connection.Value.GetServer(endpoint).KeysAsync(pattern: key))
                await Db.KeyDeleteAsync(match);
        }
    }

    /// <summary>A string key is used as it is; any other key is its type name and JSON form.</summary>
    private static string KeyOf(object key)
        => key as string ?? $"{key.GetType().FullName}:{JsonSerializer.Serialize(key, key.GetType())}";
}
