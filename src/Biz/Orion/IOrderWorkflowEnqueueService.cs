using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Orion.Contracts;

namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>
/// Narrow service for Nexus modules (primarily OrderDomain) to enqueue
/// workers in Orion's worker plane. It ensures a nexus-app tenant
/// exists before enqueueing so the caller doesn't have to own the
/// bootstrap dance.
/// </summary>
public interface IOrderWorkflowEnqueueService
{
    /// <summary>
    /// Enqueue a nexus.order.lifecycle workflow for a transition. Ensures
    /// the worker is registered (idempotent) and creates a job on the
    /// order-lifecycle queue with identical request fields to Pulse's
    /// enqueue path so Flux reads the same shape regardless of producer.
    /// </summary>
    Task<OrionJobResponse> EnqueueOrderLifecycleAsync(
        string orderId,
        string tenantId,
        OrderStatus previousStatus,
        OrderStatus targetStatus,
        string? correlationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enqueue a nexus.webhook.fanout workflow. The webhook-delivery
    /// queue concurrency cap is enforced by
    /// Flux at dequeue time; the producer just needs to pick the right
    /// queue.
    /// </summary>
    Task<OrionJobResponse> EnqueueWebhookFanOutAsync(
        string tenantId,
        string eventType,
        string eventBodyJson,
        IReadOnlyList<WebhookDeliveryTarget> targets,
        string? correlationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enqueue a nexus.reconciliation.sync workflow (merchant-hot lane).
    /// Used when a merchant requests a backfill for a specific domain
    /// (orders / customers / revenue) over a date range.
    /// </summary>
    Task<OrionJobResponse> EnqueueReconciliationSyncAsync(
        string tenantId,
        string domain,
        DateTime? sinceUtc = null,
        string? correlationId = null,
        CancellationToken cancellationToken = default);
}
