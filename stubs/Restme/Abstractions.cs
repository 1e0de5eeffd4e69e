/*
 * Stand-in for the Restme data-access framework (not available here): the provider contracts, in
 * the call shapes the platform code uses.
 */
namespace TorroZo.Restme.Abstractions;

/// <summary>
/// A key/value cache. A key is a string, or any object, which is keyed by its type and JSON form.
/// Values are stored as JSON.
/// </summary>
public interface ICacheProvider
{
    /// <summary>
    /// Returns the cached value of <paramref name="key"/>. On a miss (or with
    /// <paramref name="bypassCache"/>) it returns what <paramref name="onMiss"/> loads when
    /// <paramref name="loadOnMiss"/> is set, else <paramref name="fallback"/>. The loaded value is
    /// not cached here; the loader decides that.
    /// </summary>
    Task<T?> FindmeAsync<T>(object key, bool bypassCache = false, bool loadOnMiss = true, T? fallback = null,
        Func<Task<T?>>? onMiss = null) where T : class;

    /// <summary>Caches <paramref name="value"/>; with no expiry it stays until removed.</summary>
    Task CachemeAsync<T>(object key, T value, int? expirySeconds = null);

    Task<T?> GetAsync<T>(string key);

    Task SetAsync<T>(string key, T value, TimeSpan expiry);

    /// <summary>Removes a key; a key with <c>*</c> removes every key that matches it as a glob.</summary>
    Task RemoveAsync(string key);
}

/// <summary>
/// A message queue. Published messages are kept per queue, in order.
/// </summary>
public interface IQueueProvider
{
    Task PublishAsync<T>(T message, string queueName, string? uid = null, string? routingKey = null,
        bool durable = true, bool exclusive = false, bool autoDelete = false, string type = "direct",
        bool passive = false);

    Task<bool> PublishAsync<T>(T message, string queueName, string? routingKey = null, string? exchangeName = null,
        bool persistMessages = true, bool createQueueIfNotExist = true, bool createExchangeIfNotExist = true,
        string exchangeType = "direct", bool jsonSerialiseAllStringValues = false,
        CancellationToken cancellation = default);

    Task<bool?> QueuemeAsync<T>(T message, string queueName, string? routingKey = null, string? exchangeName = null,
        bool autoCreateExchange = true, bool autoCreateQueue = true);
}
