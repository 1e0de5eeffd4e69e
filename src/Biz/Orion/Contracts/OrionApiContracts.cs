namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>
/// Orion REST API contract constants. Keep these in sync with the
/// Orion VersionedRoutePrefix + ApiRouteSegment patterns.
/// Orion route: /api/v1.0/{resource}
/// </summary>
public static class OrionApi
{
    /// <summary>v1.0 path segment (URL path style, not media-type version).</summary>
    public const string VersionSegment = "v1.0";
}

/// <summary>
/// Orion workflow type identifiers for Nexus workers.
/// </summary>
public static class OrionWorkflowTypes
{
    /// <summary>
    /// Order lifecycle orchestration - status transitions, fulfillment,
    /// and notification dispatch. Stateful, multi-step, resumable.
    /// </summary>
    public const string OrderLifecycle = "nexus.order.lifecycle";

    /// <summary>
    /// Webhook fan-out - delivery, retry+backoff, signing for
    /// payment.captured and order events. Has DeliveryMaxConcurrency.
    /// </summary>
    public const string WebhookFanOut = "nexus.webhook.fanout";

    /// <summary>
    /// Backfill / reconciliation sync for the merchant-hot lane. Orders,
    /// customers, revenue rollups. Incremental, tenant-scoped.
    /// </summary>
    public const string ReconciliationSync = "nexus.reconciliation.sync";
}
