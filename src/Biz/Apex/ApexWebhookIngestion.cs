/*
 * Takes one signed delivery from the payment provider and decides its fate in a fixed order: the
 * secret and signature are checked, the delivery ID and payload hash are recorded, the JSON is
 * parsed, and the event is routed by type to a handler that updates setup records and ID links.
 * Setup problems, bad signatures and missing IDs throw WebhookRejectedException. A failing
 * idempotency store rethrows its exception. Every later failure parks the payload as a dead letter
 * and returns normally. Handlers return false for data they cannot use, and IngestAsync turns that
 * into a dead letter. A state contradiction counts as applied once drift is noted. Audit and
 * dead-letter writes catch their own failures, so they never change the outcome.
 */
using System.Text.Json;
using TorroZo.Biz.Apex;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// Accepted is true from every factory, so callers tell the outcomes apart through Duplicate and
/// DeadLettered, while refusals arrive as exceptions instead.
/// </summary>
public sealed class ApexWebhookIngestionResult
{
    public bool Accepted { get; private init; }
    public bool Duplicate { get; private init; }
    public bool DriftRecorded { get; private init; }
    public bool DeadLettered { get; private init; }
    public string? DeadLetterReason { get; private init; }

    public static ApexWebhookIngestionResult CreateAccepted(bool driftRecorded = false) =>
        new() { Accepted = true, DriftRecorded = driftRecorded };

    public static ApexWebhookIngestionResult CreateDuplicate() =>
        new() { Accepted = true, Duplicate = true };

    public static ApexWebhookIngestionResult CreateDeadLettered(string reason) =>
        new() { Accepted = true, DeadLettered = true, DeadLetterReason = reason };
}

/// <summary>
/// IngestAsync throws this after attempting an audit record, when the signing secret is missing,
/// the signature check fails or the delivery ID is absent.
/// </summary>
public class WebhookRejectedException : Exception
{
    public WebhookRejectedException(string message) : base(message) { }
}

/// <summary>
/// IngestAsync reads EventType from the body but takes the delivery ID from its eventId parameter,
/// not from EventId.
/// </summary>
public class ApexWebhookEvent
{
    public string? EventType { get; set; }
    public string? EventId { get; set; }
    public ApexWebhookEventData? Data { get; set; }
}

/// <summary>
/// The handlers read these as pairs of alternatives: NexusMerchantId, else ExternalId, for the
/// local merchant, and ApexMerchantId, else MerchantId, for the provider's merchant.
/// </summary>
public class ApexWebhookEventData
{
    [System.Text.Json.Serialization.JsonPropertyName("nexus_merchant_id")]
    public string? NexusMerchantId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("external_id")]
    public string? ExternalId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("apex_merchant_id")]
    public string? ApexMerchantId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("merchant_id")]
    public string? MerchantId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("request_id")]
    public string? RequestId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("state")]
    public string? State { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status { get; set; }
}

public class ApexWebhookIngestionService : IScopedService, IOEliteService
{
    /// <summary>
    /// Every audit record carries this category and the resource type below, while its resource ID
    /// is either the delivery ID or a merchant ID.
    /// </summary>
    private const string AuditCategory = "ApexIntegration";
    private const string ResourceWebhook = "ApexWebhook";
    /// <summary>
    /// All deliveries are recorded under this one scope whatever their event type, so a repeated
    /// delivery ID counts as the same delivery.
    /// </summary>
    private const string IdempotencyScope = "apex-webhook-delivery";
    /// <summary>
    /// Web defaults use camelCase names with case-insensitive matching, so "eventType" binds to
    /// EventType. The options are built once and shared by all calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IApexIdempotencyRepository idempotencyRepository;
    private readonly IApexWebhookDeadLetterRepository deadLetterRepository;
    private readonly IMerchantPaymentSetupRepository setupRepository;
    private readonly IApexXrefRepository xrefRepository;
    private readonly IOptions<ApexIntegrationOptions> options;
    private readonly ILogger<ApexWebhookIngestionService> logger;
    private readonly TorroZo.Common.Security.IAuditService auditService;

    public ApexWebhookIngestionService(
        IApexIdempotencyRepository idempotencyRepository,
        IApexWebhookDeadLetterRepository deadLetterRepository,
        IMerchantPaymentSetupRepository setupRepository,
        IApexXrefRepository xrefRepository,
        IOptions<ApexIntegrationOptions> options,
        ILogger<ApexWebhookIngestionService> logger,
        TorroZo.Common.Security.IAuditService auditService)
    {
        this.idempotencyRepository = idempotencyRepository;
        this.deadLetterRepository = deadLetterRepository;
        this.setupRepository = setupRepository;
        this.xrefRepository = xrefRepository;
        this.options = options;
        this.logger = logger;
        this.auditService = auditService;
    }

    /// <summary>
    /// The limit is handed to the repository unchanged.
    /// </summary>
    public async Task<List<ApexWebhookDeadLetter>> ListDeadLettersAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        return await deadLetterRepository.ListUnresolvedAsync(limit);
    }

    /// <summary>
    /// Secret, signature, delivery ID, idempotency, parse and apply run strictly in this order. An
    /// unsigned delivery therefore never records an ID, and a replay is answered before anything is
    /// parsed or applied.
    /// </summary>
    public async Task<ApexWebhookIngestionResult> IngestAsync(
        string payload,
        string signatureHeader,
        string eventId,
        string eventType,
        CancellationToken cancellationToken = default)
    {
        ApexWebhookEvent webhookEvent;
        // Read once, so every check in this delivery uses the same options snapshot.
        var curOpts = options.Value;

        // 1. Verify signature
        if (string.IsNullOrWhiteSpace(curOpts.WebhookSigningSecret))
        {
            // Without a secret nothing can be verified, so every delivery is refused before its
            // body is looked at. eventId may still be null here, hence the "unknown" fallback.
            logger.LogWarning("Apex webhook signing secret is not configured; rejecting delivery");
            await LogAuditAsync(
                "WebhookSecretMissing",
                eventId ?? "unknown",
                "webhook_ingest",
                false,
                errorMessage: "Webhook signing secret is not configured.");
            throw new WebhookRejectedException("Webhook signing secret is not configured.");
        }

        // The raw payload string is checked as received, before any parsing, together with the
        // header and the replay window in seconds.
        var sigResult = ApexWebhookSignatureVerifier.Verify(
            payload,
            signatureHeader,
            curOpts.WebhookSigningSecret,
            curOpts.WebhookReplayWindowSeconds);

        if (!sigResult.IsValid)
        {
            logger.LogWarning("Apex webhook signature verification failed: {Reason}", sigResult.RejectionReason);
            await LogAuditAsync(
                "WebhookSignatureRejected",
                eventId ?? "unknown",
                "webhook_ingest",
                false,
                errorMessage: sigResult.RejectionReason);
            // RejectionReason may be null, and then a generic message is thrown instead.
            throw new WebhookRejectedException(sigResult.RejectionReason ?? "Signature verification failed.");
        }

        // 2. Idempotency check
        if (string.IsNullOrWhiteSpace(eventId))
        {
            // The delivery ID is the idempotency key, so without it the replay check cannot run.
            // It is only required after the signature has passed.
            logger.LogWarning("Apex webhook delivery is missing X-Webhook-Event-Id; rejecting");
            await LogAuditAsync(
                "WebhookMissingEventId",
                "unknown",
                "webhook_ingest",
                false,
                errorMessage: "Delivery ID is required for idempotency.");
            throw new WebhookRejectedException("Delivery ID (X-Webhook-Event-Id) is required.");
        }

        // Storing the hash with the ID lets the store tell a true replay (same ID, same body) from
        // a reused ID with a different body, which comes back as Conflicting.
        var payloadHash = ComputePayloadHash(payload);
        // The configured hours are held to one hour through seven days: 0 becomes 1, 500 becomes
        // 168, and 24 stays 24.
        var ttl = TimeSpan.FromHours(Math.Clamp(curOpts.WebhookIdempotencyTtlHours, 1, 168));

        ApexIdempotencyRecordOutcome idempotencyOutcome;
        try
        {
            // The ID is recorded before the body is parsed or applied. Any failure after this
            // point therefore ends in a dead letter and a normal return, not an exception.
            idempotencyOutcome = await idempotencyRepository.TryRecordAsync(
                IdempotencyScope,
                eventId,
                ttl,
                payloadHash);
        }
        catch (Exception ex)
        {
            // The outcome of the record is unknown, so the payload is parked and then "throw;"
            // rethrows the original exception with its stack trace, leaving the caller to see a
            // failure.
            logger.LogError(ex,
                "Apex idempotency store failed for delivery {EventId}; refusing to acknowledge an unconfirmed observation",
                eventId);
            await DeadLetterAsync(eventId, eventType ?? "unknown", "Idempotency store unavailable; delivery outcome unknown", payload);
            await LogAuditAsync(
                "WebhookIdempotencyStoreError",
                eventId,
                "webhook_ingest",
                false,
                errorMessage: "Idempotency store failure; delivery not acknowledged for retry.");
            throw;
        }

        if (idempotencyOutcome == ApexIdempotencyRecordOutcome.Duplicate)
        {
            // A replay returns success without parsing or applying anything again.
            logger.LogInformation("Apex webhook delivery {EventId} is a replay; acknowledging", eventId);
            await LogAuditAsync(
                "WebhookReplayAcknowledged",
                eventId,
                "webhook_ingest",
                true,
                details: "Duplicate delivery ID; effect already applied.");
            return ApexWebhookIngestionResult.CreateDuplicate();
        }

        if (idempotencyOutcome == ApexIdempotencyRecordOutcome.Conflicting)
        {
            // A reused ID with a changed body is never applied. It is parked and reported as
            // dead-lettered instead of being thrown.
            logger.LogWarning(
                "Apex webhook delivery {EventId} repeats a delivery ID with a different payload; dead-lettering as suspicious",
                eventId);
            await DeadLetterAsync(eventId, eventType ?? "unknown", "Idempotency key conflict: same delivery ID with different payload", payload);
            await LogAuditAsync(
                "WebhookIdempotencyKeyConflict",
                eventId,
                "webhook_ingest",
                false,
                errorMessage: "Delivery ID was already recorded with a different payload hash; parked for operator review.");
            return ApexWebhookIngestionResult.CreateDeadLettered("Idempotency key conflict: payload differs from the original delivery.");
        }

        // 3. Deserialize payload
        try
        {
            // Bad syntax or a value that doesn't fit a property type raises JsonException, which
            // is handled below.
            webhookEvent = JsonSerializer.Deserialize<ApexWebhookEvent>(payload, JsonOptions);
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "Apex webhook payload is not valid JSON for delivery {EventId}", eventId);
            await DeadLetterAsync(eventId, eventType ?? "unknown", "Malformed JSON payload", payload);
            await LogAuditAsync(
                "WebhookMalformedPayload",
                eventId,
                "webhook_ingest",
                false,
                errorMessage: "Payload is not valid JSON.");
            return ApexWebhookIngestionResult.CreateDeadLettered("Malformed JSON payload");
        }

        // The JSON literal null deserializes to null without throwing, and the delivery is parked.
        if (webhookEvent is null)
        {
            await DeadLetterAsync(eventId, eventType ?? "unknown", "Null payload after deserialization", payload);
            return ApexWebhookIngestionResult.CreateDeadLettered("Null payload");
        }

        // 4. Route by event type and apply changes
        var resolvedEventType = webhookEvent.EventType ?? eventType ?? "unknown";
        // The type in the body wins over the eventType argument. A body type of "merchant.updated"
        // with argument "x" routes as merchant.updated. If both are null the type is "unknown",
        // which ApplyEventAsync treats as applied.
        try
        {
            var applied = await ApplyEventAsync(webhookEvent, resolvedEventType, cancellationToken);
            // False means a handler found the data unusable or referring to records that don't
            // exist here.
            if (!applied)
            {
                await DeadLetterAsync(eventId, resolvedEventType, "Event could not be applied", payload);
                await LogAuditAsync(
                    "WebhookDeadLettered",
                    eventId,
                    "webhook_ingest",
                    false,
                    errorMessage: "Event could not be applied; parked for operator replay.",
                    newValues: $"EventType: {resolvedEventType}");
                return ApexWebhookIngestionResult.CreateDeadLettered("Event could not be applied");
            }

            await LogAuditAsync(
                "WebhookApplied",
                eventId,
                "webhook_ingest",
                true,
                newValues: $"EventType: {resolvedEventType}");
            return ApexWebhookIngestionResult.CreateAccepted();
        }
        catch (Exception ex)
        {
            // Any exception from a handler lands here and becomes a dead letter carrying its
            // message. That includes the InvalidOperationException thrown when a setup write
            // fails, and cancellation.
            logger.LogError(ex, "Unexpected error applying Apex webhook {EventId}", eventId);
            await DeadLetterAsync(eventId, resolvedEventType, $"Unexpected error: {ex.Message}", payload);
            await LogAuditAsync(
                "WebhookUnexpectedError",
                eventId,
                "webhook_ingest",
                false,
                errorMessage: ex.Message,
                newValues: $"EventType: {resolvedEventType}");
            return ApexWebhookIngestionResult.CreateDeadLettered($"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Type matching ignores case, so "Merchant.Provisioned" routes like "merchant.provisioned".
    /// Any other type returns true and is audited as WebhookApplied with nothing changed.
    /// </summary>
    private async Task<bool> ApplyEventAsync(
        ApexWebhookEvent webhookEvent,
        string eventType,
        CancellationToken ct)
    {
        return eventType.ToLowerInvariant() switch
        {
            "merchant.provisioned" or "m2m.merchant.provisioned"
                => await HandleMerchantProvisionedAsync(webhookEvent, ct),
            "merchant.updated" or "m2m.merchant.updated"
                => await HandleMerchantUpdatedAsync(webhookEvent, ct),
            "merchant_payment_setup.state_changed"
                => await HandleSetupStateChangedAsync(webhookEvent, ct),
            _ => true // Unknown events are treated as harmless and non-fatal
        };
    }

    /// <summary>
    /// Both IDs come from their pairs of alternatives, and the handler needs both. It upserts a
    /// confirmed merchant link and then moves the latest setup for the local merchant forward. A
    /// link conflict is audited and marked as drift, but it doesn't stop the setup update.
    /// </summary>
    private async Task<bool> HandleMerchantProvisionedAsync(ApexWebhookEvent webhookEvent, CancellationToken ct)
    {
        var data = webhookEvent.Data;
        if (data is null) return false;

        var nexusMerchantId = data.NexusMerchantId ?? data.ExternalId;
        var apexMerchantId = data.ApexMerchantId ?? data.MerchantId;

        if (string.IsNullOrWhiteSpace(nexusMerchantId) || string.IsNullOrWhiteSpace(apexMerchantId))
        {
            logger.LogWarning("Merchant provisioned event missing required IDs");
            return false;
        }

        var xref = new ApexXref
        {
            EntityKind = ApexXrefEntityKind.Merchant,
            NexusEntityId = nexusMerchantId,
            ApexEntityId = apexMerchantId,
            CorrelationStatus = ApexXrefCorrelationStatus.Confirmed,
            ProvisioningRequestId = data.RequestId,
            LastReconciledAtUtc = DateTime.UtcNow,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };

        var result = await xrefRepository.UpsertAsync(xref);
        // On Conflict the handler goes on and can still return true, so the delivery is audited as
        // applied.
        if (result.Status == ApexXrefUpsertStatus.Conflict)
        {
            logger.LogWarning("Xref conflict on merchant provisioned: {Reason}", result.ConflictReason);
            await LogAuditAsync(
                "XrefConflictOnProvisioned",
                nexusMerchantId,
                "webhook_merchant_provisioned",
                false,
                errorMessage: result.ConflictReason);

            // Drift can only be marked on a link found by the local merchant ID. If there is none,
            // only the log entry and audit record remain.
            var existing = await xrefRepository.GetByNexusEntityAsync(ApexXrefEntityKind.Merchant, nexusMerchantId);
            if (existing is not null)
            {
                await xrefRepository.MarkDriftAsync(existing.Id.ToString(), result.ConflictReason, DateTime.UtcNow);
            }
        }

        var setup = await setupRepository.GetLatestByMerchantForSystemAsync(nexusMerchantId);

        // Setups in a terminal state are left untouched. Others get the provider ID and a sync
        // time whatever their state.
        if (setup is not null && !setup.State.IsTerminal())
        {
            setup.ApexMerchantId = apexMerchantId;
            setup.LastSyncedAtUtc = DateTime.UtcNow;

            // Only Provisioning moves to Active. A setup in Validating, for example, gets the ID
            // and timestamp but keeps its state. EnsureTransition is called before State is
            // assigned.
            if (setup.State == MerchantProvisioningState.Provisioning)
            {
                MerchantProvisioningStates.EnsureTransition(setup.State, MerchantProvisioningState.Active);
                setup.State = MerchantProvisioningState.Active;
                // Terminal is stored apart from State and has to be set along with it.
                setup.Terminal = true;
            }

            // A failed write throws and the delivery is dead-lettered, but the link upsert above
            // has already happened and is not undone.
            await ReplaceSetupOrFailAsync(setup, nexusMerchantId, "merchant.provisioned");
        }

        return true;
    }

    /// <summary>
    /// The merchant is found by the provider ID alone. An unknown ID returns false and the delivery
    /// is parked. Only the reconciliation and sync timestamps change, and no other payload fields
    /// are copied.
    /// </summary>
    private async Task<bool> HandleMerchantUpdatedAsync(ApexWebhookEvent webhookEvent, CancellationToken ct)
    {
        var data = webhookEvent.Data;
        if (data is null) return false;

        var apexMerchantId = data.ApexMerchantId ?? data.MerchantId;
        if (string.IsNullOrWhiteSpace(apexMerchantId)) return false;

        var xref = await xrefRepository.GetByApexEntityAsync(ApexXrefEntityKind.Merchant, apexMerchantId);
        if (xref is null)
        {
            logger.LogWarning("Merchant updated event for unknown Apex merchant {ApexMerchantId}", apexMerchantId);
            return false;
        }

        // The link is marked reconciled before the setup write, so a failed write leaves this mark
        // in place.
        await xrefRepository.MarkReconciledAsync(xref.Id.ToString(), DateTime.UtcNow);

        // The setup is looked up by provider ID with no terminal-state check, so terminal setups
        // get their sync time refreshed as well.
        var setup = await setupRepository.GetByApexMerchantIdForSystemAsync(apexMerchantId);

        if (setup is not null)
        {
            setup.LastSyncedAtUtc = DateTime.UtcNow;
            await ReplaceSetupOrFailAsync(setup, apexMerchantId, "merchant.updated");
        }

        return true;
    }

    /// <summary>
    /// The handler needs a local merchant ID and a state string. An unknown merchant or an
    /// unrecognised state returns false and the delivery is parked. A transition that isn't allowed
    /// is recorded as drift and returns true. An allowed one is applied and written.
    /// </summary>
    private async Task<bool> HandleSetupStateChangedAsync(ApexWebhookEvent webhookEvent, CancellationToken ct)
    {
        var data = webhookEvent.Data;
        if (data is null) return false;

        var nexusMerchantId = data.NexusMerchantId ?? data.ExternalId;
        var apexState = data.State;

        if (string.IsNullOrWhiteSpace(nexusMerchantId) || string.IsNullOrWhiteSpace(apexState))
            return false;

        var setup = await setupRepository.GetLatestByMerchantForSystemAsync(nexusMerchantId);

        if (setup is null)
        {
            logger.LogWarning("Setup state changed event for unknown merchant {MerchantId}", nexusMerchantId);
            return false;
        }

        var targetState = ParseApexState(apexState);
        if (targetState is null)
        {
            logger.LogWarning("Unrecognized Apex state '{State}' in webhook", apexState);
            return false;
        }

        // On drift the local state is not changed and nothing is written. Returning true means
        // IngestAsync audits the delivery as WebhookApplied rather than parking it.
        if (!MerchantProvisioningStates.CanTransition(setup.State, targetState.Value))
        {
            logger.LogWarning(
                "Drift detected: Apex state {ApexState} contradicts local state {LocalState} for setup {SetupId}",
                targetState, setup.State, setup.Id);

            await LogAuditAsync(
                "DriftDetected",
                nexusMerchantId,
                "webhook_state_changed",
                false,
                errorMessage: $"Apex state {targetState} contradicts local state {setup.State}; drift recorded, not corrected.",
                newValues: $"SetupId: {setup.Id}, ApexState: {targetState}, LocalState: {setup.State}");

            // Drift is marked on the merchant link only if one exists for the local ID.
            var xref = await xrefRepository.GetByNexusEntityAsync(ApexXrefEntityKind.Merchant, nexusMerchantId);
            if (xref is not null)
            {
                await xrefRepository.MarkDriftAsync(
                    xref.Id.ToString(),
                    $"Apex state {targetState} contradicts local {setup.State}",
                    DateTime.UtcNow);
            }

            return true;
        }

        // EnsureTransition is called on the same pair that CanTransition has just approved.
        MerchantProvisioningStates.EnsureTransition(setup.State, targetState.Value);
        setup.State = targetState.Value;
        // Terminal is derived from the new state, so the flag and State agree after this write.
        setup.Terminal = targetState.Value.IsTerminal();
        setup.LastSyncedAtUtc = DateTime.UtcNow;

        // Only ApexMerchantId is read here, without the MerchantId fallback. An existing ID is
        // never overwritten.
        if (!string.IsNullOrWhiteSpace(data.ApexMerchantId) && setup.ApexMerchantId is null)
            setup.ApexMerchantId = data.ApexMerchantId;

        await ReplaceSetupOrFailAsync(setup, nexusMerchantId, "merchant_payment_setup.state_changed");
        return true;
    }

    // A persistence miss is surfaced as a failure so the delivery is dead-lettered
    // for replay instead of being silently dropped behind claimed success.
    private async Task ReplaceSetupOrFailAsync(
        MerchantPaymentSetupRequest setup,
        string resourceId,
        string action)
    {
        // A false result means the write was not applied. The audit records SetupStateWriteFailed,
        // and the thrown message then becomes the dead-letter reason in IngestAsync, which adds
        // its own WebhookUnexpectedError audit.
        if (!await setupRepository.ReplaceForSystemAsync(setup))
        {
            var message = $"Setup state write for {resourceId} ({action}) was not durably applied (setup {setup.Id}, state {setup.State}); delivery will be dead-lettered.";
            logger.LogError(
                "Setup state write failed for {ResourceId} ({Action}): setup {SetupId} state {State}",
                resourceId,
                action,
                setup.Id,
                setup.State);
            await LogAuditAsync(
                "SetupStateWriteFailed",
                resourceId,
                action,
                false,
                errorMessage: message,
                newValues: $"SetupId: {setup.Id}, State: {setup.State}");
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Names must match exactly, ignoring case. "Active" gives Active, while " active" (with a
    /// leading space) or "in_review" gives null, which makes the handler return false.
    /// </summary>
    private static MerchantProvisioningState? ParseApexState(string apexState) =>
        apexState.ToLowerInvariant() switch
        {
            "pending" => MerchantProvisioningState.Pending,
            "validating" => MerchantProvisioningState.Validating,
            "action_required" => MerchantProvisioningState.ActionRequired,
            "approved" => MerchantProvisioningState.Approved,
            "provisioning" => MerchantProvisioningState.Provisioning,
            "active" => MerchantProvisioningState.Active,
            "failed" => MerchantProvisioningState.Failed,
            "rejected" => MerchantProvisioningState.Rejected,
            "cancelled" => MerchantProvisioningState.Cancelled,
            "expired" => MerchantProvisioningState.Expired,
            _ => null
        };

    /// <summary>
    /// A failed insert is only logged and the method returns normally, so callers still report
    /// DeadLettered even when nothing was stored. The payload is kept exactly as received and
    /// Resolved starts false.
    /// </summary>
    private async Task DeadLetterAsync(string deliveryId, string eventType, string reason, string payload)
    {
        try
        {
            var record = new ApexWebhookDeadLetter
            {
                DeliveryId = deliveryId,
                EventType = eventType,
                Reason = reason,
                Payload = payload,
                Resolved = false,
                CreatedAtUtc = DateTime.UtcNow
            };
            await deadLetterRepository.CreateAsync(record);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to dead-letter Apex webhook delivery {DeliveryId}", deliveryId);
        }
    }

    /// <summary>
    /// Computes SHA-256 over the UTF-8 bytes and Base64-encodes the 32-byte digest, giving a
    /// 44-character string. Bodies with the same content but different whitespace or key order hash
    /// differently.
    /// </summary>
    private static string ComputePayloadHash(string payload)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Every record is filed under the fixed category and resource type. A failing audit service is
    /// logged and swallowed, so it can't replace the outcome or the exception being rethrown.
    /// </summary>
    private async Task LogAuditAsync(
        string eventType,
        string resourceId,
        string action,
        bool success,
        string? errorMessage = null,
        string? details = null,
        string? oldValues = null,
        string? newValues = null)
    {
        try
        {
            await auditService.LogAsync(
                AuditCategory,
                eventType,
                ResourceWebhook,
                resourceId,
                action,
                success,
                errorMessage,
                details,
                oldValues,
                newValues);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to record {EventType} audit event for webhook {ResourceId}", eventType, resourceId);
        }
    }
}
