/*
 * Keeps fixed-window counters in Redis. An increment creates the key, the first increment starts
 * its expiry, and reads treat a missing key as zero. All calls share one connection multiplexer,
 * which is created lazily under a lock on first use. Dispose closes that connection, and any
 * access after disposal throws.
 */
using System;
using System.Threading.Tasks;
using StackExchange.Redis;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Services.Platform.Security.RateLimiting;

/// <summary>
/// Redis/Valkey-backed <see cref="IRateLimitCounterStore"/> for the shared
/// authentication rate limiter.
///
/// The counter key is pre-derived by the limiter as an HMAC of the account
/// identity, so raw identifiers never reach Redis. The store itself stays a
/// pure counter primitive.
///
/// The Redis/Valkey connection string is resolved from the App
/// configuration (<see cref="IAppConfig.DataConfig"/>). Registered as a singleton.
/// </summary>
public sealed class RedisRateLimitCounterStore : IRateLimitCounterStore, ISingletonService, IDisposable
{
    private readonly ILogger<RedisRateLimitCounterStore> _logger;
    private readonly string _connectionString;
    /// <summary>
    /// Serializes lazy connection creation against disposal.
    /// </summary>
    private readonly object _gate = new();

    private ConnectionMultiplexer? _connection;
    private bool _disposed;

    /// <summary>Creates a new store; the connection is opened lazily on first use.</summary>
    public RedisRateLimitCounterStore(ILogger<RedisRateLimitCounterStore> logger, IAppConfig appConfig)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A missing connection string fails at construction, so the store cannot exist without
        // Redis configured.
        _connectionString = appConfig?.DataConfig?.RedisConnectionString
            ?? throw new InvalidOperationException(
                "Redis connection string not configured (torrozo:data:redis) — " +
                "authentication rate limiter requires it.");
    }

    private IDatabase Database
    {
        get
        {
            if (_disposed) throw new ObjectDisposedException(nameof(RedisRateLimitCounterStore));

            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(RedisRateLimitCounterStore));
                // The first access connects synchronously while holding the lock; a failed connect
                // throws and leaves the field null, so the next access tries again.
                _connection ??= ConnectionMultiplexer.Connect(
                    ConfigurationOptions.Parse(_connectionString));
                return _connection.GetDatabase();
            }
        }
    }

    /// <inheritdoc/>
    public async Task<long> GetAsync(string key)
    {
        var value = await Database.StringGetAsync(key);
        // A missing key or non-numeric value reads as 0.
        return value.HasValue && long.TryParse(value.ToString(), out var count) ? count : 0;
    }

    /// <inheritdoc/>
    public async Task<int> GetTtlSecondsAsync(string key)
    {
        var ttl = await Database.KeyTimeToLiveAsync(key);
        // A missing key or a key without expiry yields 0, and fractions round up, so 0.2 seconds
        // becomes 1.
        return ttl.HasValue ? Math.Max(0, (int)Math.Ceiling(ttl.Value.TotalSeconds)) : 0;
    }

    /// <inheritdoc/>
    public async Task<long?> IncrementAsync(string key, TimeSpan window)
    {
        var count = await Database.StringIncrementAsync(key, 1);
        // Example: with a 900-second window opened by the first failure, a fifth failure at 800
        // seconds does not extend it, and the key still expires at 900 seconds.
        if (count == 1)
        {
            // First hit opens the window; ExpireWhen.HasNoExpiry guarantees the
            // TTL opens once per key and never slides on further increments.
            await Database.KeyExpireAsync(key, window, ExpireWhen.HasNoExpiry);
        }

        // Returns the new count, which the limiter does not use.
        return count;
    }

    /// <summary>Closes the Redis/Valkey connection on shutdown.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Repeated Dispose calls return early, so the connection is closed only once.
            _disposed = true;
            _connection?.Dispose();
            _connection = null;
        }
    }
}
