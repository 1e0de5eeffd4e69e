/*
 * Defines the string discriminators for data-plane event types and the publisher contract that
 * appends NexusDataPlaneEvent records. A caller sets EventType to one of the DataPlaneEventTypes
 * values and hands the event to PublishAsync. Each value is a family name (order, webhook or
 * product) followed by a dot and an action, all lowercase.
 */
namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>
/// Event-type discriminators for <see cref="NexusDataPlaneEvent.EventType"/>.
/// </summary>
public static class DataPlaneEventTypes
{
    /// <summary>
    /// Being const, these strings are copied into every assembly that uses them when it compiles,
    /// so changing a value needs those assemblies rebuilt. The four order values share the order
    /// prefix.
    /// </summary>
    public const string OrderStatusChanged  = "order.status_changed";
    public const string OrderPlaced         = "order.placed";
    public const string OrderCancelled      = "order.cancelled";
    public const string OrderRefunded       = "order.refunded";
    /// <summary>
    /// The webhook values mark a fan-out being queued and a delivery failing.
    /// </summary>
    public const string WebhookFanOutEnqueued = "webhook.fanout_enqueued";
    public const string WebhookDeliveryFailed = "webhook.delivery_failed";
    /// <summary>
    /// The product values mark a product being upserted or deleted, matching the two write paths of
    /// the search index.
    /// </summary>
    public const string ProductUpserted     = "product.upserted";
    public const string ProductDeleted      = "product.deleted";
}

/// <summary>
/// Append-only publisher for Nexus lifecycle events. Replaces the local-only
/// <c>AnalyticsEventRow</c> writes with a Nexus-native contract that routes
/// through Flux (Erlang+Rust hybrid) - never Orion - per the data-plane split.
/// </summary>
/// <remarks>
/// <para>
/// <b>Flux vs Orion positioning (CRITICAL — read before extending).</b>
/// </para>
/// <para>
/// Orion is a single-node gateway for low-frequency control-plane coordination
/// (worker registration, the three coordination workflows, tenant provisioning).
/// Do <b>NOT</b> wire telemetry, analytics, or product search through the Orion
/// SDK. Orion's swappable providers (Postgres-default with optional Cassandra
/// columnar) are a latency cliff for these workloads and would bottleneck the
/// single-node studio.
/// </para>
/// <para>
/// Orion stays: tenant provisioning, worker registration, the three
/// coordination workflows, and the SDK envelope as the canonical control-plane
/// contract. Flux must expose equivalent coordination semantics behind a
/// transport abstraction so a future migration is a configuration flip.
/// </para>
/// </remarks>
public interface IDataPlaneEventPublisher
{
    /// <summary>
    /// Append an event to the Nexus analytics table. Failures should be logged
    /// and swallowed inside the implementation - callers invoke this from
    /// fire-and-forget paths after the core write already succeeded.
    /// </summary>
    Task PublishAsync(NexusDataPlaneEvent analyticsEvent, CancellationToken cancellationToken = default);
}
