/*
 * Validates an analytics event, checks its declared tenant against the caller through
 * ValidateTenantBinding, then maps it to an AnalyticsEventRow and inserts it into the event store.
 * Checks run in a fixed order: configuration, then EventId, EventType and TenantId presence, then
 * the tenant binding. A malformed event is therefore refused with 400 before tenant authorization
 * can refuse it with 403. String fields are trimmed or defaulted, and the payload is serialized
 * once to camelCase JSON. AnalyticsEventRow mirrors the columns built by
 * DataPlaneSchema.BuildAnalyticsTableDdl.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Common.Security;
using TorroZo.Services.Platform.Biz.Orion.Contracts;

namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>
/// Writes analytics events into the data-plane event store.
///
/// Tenancy: TenantId is an ordinary column of the analytics table, so isolation is
/// enforced here. Every write is fail-closed against the ambient tenant context: a
/// present tenant must match the event's TenantId; with no ambient tenant the caller
/// must hold an authorized system scope.
/// </summary>
public class AnalyticsEventIngestionService : IScopedService, IAnalyticsEventIngestionService, IDataPlaneEventPublisher
{
    /// <summary>
    /// One shared instance is used for every payload: camelCase property names and compact output.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly DataPlaneOptions _options;
    private readonly IDataPlaneEventStore _store;
    private readonly ITenantContext _tenantContext;
    private readonly ISystemScope _systemScope;
    private readonly ILogger<AnalyticsEventIngestionService> _logger;

    public AnalyticsEventIngestionService(
        DataPlaneOptions options,
        IDataPlaneEventStore store,
        ITenantContext tenantContext,
        ISystemScope systemScope,
        ILogger<AnalyticsEventIngestionService> logger)
    {
        _options = options;
        _store = store;
        _tenantContext = tenantContext;
        _systemScope = systemScope;
        _logger = logger;
    }

    public async Task PublishAsync(NexusDataPlaneEvent analyticsEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(analyticsEvent);
        // This runs before any event field is looked at, so a configuration problem refuses every
        // event whatever its content.
        _options.EnsureConfigured();

        if (string.IsNullOrWhiteSpace(analyticsEvent.EventId))
        {
            throw new TorroZoException("EventId is required.", "INVALID_REQUEST", null, 400);
        }

        if (string.IsNullOrWhiteSpace(analyticsEvent.EventType))
        {
            throw new TorroZoException("EventType is required.", "INVALID_REQUEST", null, 400);
        }

        // Presence is judged by TenantScopeValue.IsPresent, the same test later applied to the
        // ambient tenant.
        if (!TenantScopeValue.IsPresent(analyticsEvent.TenantId))
        {
            throw new TorroZoException("TenantId is required for analytics events.", "INVALID_REQUEST", null, 400);
        }

        ValidateTenantBinding(analyticsEvent.TenantId);

        // A blank SchemaVersion defaults to "1.0" and a null CorrelationId to empty. IngestedAtUtc
        // is stamped here, and the table uses it as the version when it collapses duplicates.
        var row = new AnalyticsEventRow
        {
            EventId = analyticsEvent.EventId.Trim(),
            EventType = analyticsEvent.EventType.Trim(),
            SchemaVersion = string.IsNullOrWhiteSpace(analyticsEvent.SchemaVersion)
                ? "1.0"
                : analyticsEvent.SchemaVersion.Trim(),
            TenantId = analyticsEvent.TenantId.Trim(),
            OccurredAtUtc = analyticsEvent.OccurredAtUtc,
            EmittedAtUtc = analyticsEvent.EmittedAtUtc,
            CorrelationId = analyticsEvent.CorrelationId ?? string.Empty,
            PayloadJson = JsonSerializer.Serialize(analyticsEvent.Payload, PayloadJsonOptions),
            IngestedAtUtc = DateTime.UtcNow
        };

        // The log line is written only after the insert returns; if the insert throws, nothing is
        // logged here.
        await _store.InsertAsync(row, cancellationToken);
        _logger.LogInformation("Analytics event ingested: eventId={EventId} type={EventType} tenant={TenantId}",
            row.EventId, row.EventType, row.TenantId);
    }

    // Fail-closed: the ambient tenant must match the event's declared TenantId.
    // Without an ambient tenant only an authorized system scope may pass.
    private void ValidateTenantBinding(string tenantId)
    {
        // When an ambient tenant is present, both values are trimmed and compared ordinally: " t1"
        // matches "t1", but "T1" against "t1" is a 403. The system scope is not consulted in that
        // case.
        var ambient = _tenantContext.TenantId;
        if (TenantScopeValue.IsPresent(ambient))
        {
            if (!string.Equals(ambient!.Trim(), tenantId.Trim(), StringComparison.Ordinal))
            {
                throw new TorroZoException("Caller tenant does not match the ambient tenant context.", "TENANT_MISMATCH", null, 403);
            }

            return;
        }

        // This is reached only with no ambient tenant, and then the system scope alone decides.
        if (!_systemScope.IsAuthorizedSystemCaller)
        {
            throw new TorroZoException("No ambient tenant context; analytics ingestion requires an authorized system scope.",
                "SYSTEM_SCOPE_REQUIRED", null, 403);
        }
    }
}

/// <summary>ClickHouse row shape for the Orion analytics events table.</summary>
public sealed class AnalyticsEventRow
{
    /// <summary>
    /// Property names and order match the columns created by
    /// DataPlaneSchema.BuildAnalyticsTableDdl.
    /// </summary>
    public string EventId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string SchemaVersion { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public DateTime EmittedAtUtc { get; set; }
    public string CorrelationId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public DateTime IngestedAtUtc { get; set; }
}
