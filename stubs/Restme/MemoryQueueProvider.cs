/*
 * Stand-in for the Restme data-access framework (not available here): its queue provider. No
 * message broker can be had, so published messages are kept in memory per queue, in the order they
 * were published, and can be read back.
 */
using System.Collections.Concurrent;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Restme;

/// <summary>
/// <see cref="IQueueProvider"/> that keeps every published message.
/// </summary>
public sealed class MemoryQueueProvider : IQueueProvider
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<object?>> _queues = new();

    /// <summary>The messages published to <paramref name="queueName"/> so far, oldest first.</summary>
    public IReadOnlyList<object?> Messages(string queueName)
        => _queues.TryGetValue(queueName, out var queue) ? queue.ToList() : [];

    public Task PublishAsync<T>(T message, string queueName, string? uid = null, string? routingKey = null,
        bool durable = true, bool exclusive = false, bool autoDelete = false, string type = "direct",
        bool passive = false)
    {
        Enqueue(message, queueName);
        return Task.CompletedTask;
    }

    public Task<bool> PublishAsync<T>(T message, string queueName, string? routingKey = null, string? exchangeName = null,
        bool persistMessages = true, bool createQueueIfNotExist = true, bool createExchangeIfNotExist = true,
        string exchangeType = "direct", bool jsonSerialiseAllStringValues = false,
        CancellationToken cancellation = default)
    {
        Enqueue(message, queueName);
        return Task.FromResult(true);
    }

    public Task<bool?> QueuemeAsync<T>(T message, string queueName, string? routingKey = null, string? exchangeName = null,
        bool autoCreateExchange = true, bool autoCreateQueue = true)
    {
        Enqueue(message, queueName);
        return Task.FromResult<bool?>(true);
    }

    private void Enqueue(object? message, string queueName)
        => _queues.GetOrAdd(queueName, _ => new ConcurrentQueue<object?>()).Enqueue(message);
}
