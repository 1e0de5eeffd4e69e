/*
 * Reads a merchant by id and, when the lookup returns nothing, writes a refused-access record. It
 * probes which tenant owns the merchant, labels the attempt CrossTenantDenied or NotFound, logs a
 * warning and sends a failure audit. It then still returns the null, so the caller sees the same
 * result either way. The static helpers hash a provisioning payload with SHA-256 and read an
 * enrollment id and a sandbox/live mode from a JSON response body, falling back to null or Sandbox
 * on anything they cannot read.
 */
using TorroZo.Biz.Merchants;
using TorroZo.Biz.Slm;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Biz.Merchants;
using TorroZo.Data.Platform.Biz.Slm;
using TorroZo.Services.Platform.Identity;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Biz.Merchants;


public partial class MerchantProvisioningService : IScopedService, IMerchantProvisioningService
{
    private static readonly TimeSpan IdempotencyTtl = TimeSpan.FromHours(24);

    private IMerchantRepository merchantRepository;
    private IOriginAuthClient originClient;
    private IOriginCrossReferenceRepository crossRefRepository;
    private ISlmSandboxQuotaRepository quotaRepository;
    private ISlmProvisioningIdempotencyRepository idempotencyRepository;
    private ISlmConfigProvider slmConfigProvider;
    private IAuditService auditService;
    private ILogger<MerchantProvisioningService> logger;
    private const string AuditCategory = "M2M";
    private const string AuditResource = "MerchantProvisioning";

    /// <summary>
    /// Caller tenant context (BR-47-001/002). Merchant access is tenant-scoped: a merchant id that
    /// does not resolve inside the caller's tenant is audited as a refused access (BR-38-030 /
    /// BR-31-008 — deny + authorization-failure audit when a cross-tenant resolution is detected).
    /// </summary>
    private readonly ITenantContext _tenantContext;

    public MerchantProvisioningService(
        IMerchantRepository merchantRepository,
        IOriginAuthClient originClient,
        IOriginCrossReferenceRepository crossRefRepository,
        ISlmSandboxQuotaRepository quotaRepository,
        ISlmProvisioningIdempotencyRepository idempotencyRepository,
        ISlmConfigProvider slmConfigProvider,
        IAuditService auditService,
        ITenantContext tenantContext,
        ILogger<MerchantProvisioningService> logger)
    {
        this.merchantRepository = merchantRepository;
        this.originClient = originClient;
        this.crossRefRepository = crossRefRepository;
        this.quotaRepository = quotaRepository;
        this.idempotencyRepository = idempotencyRepository;
        this.slmConfigProvider = slmConfigProvider;
        this.auditService = auditService;
        this.logger = logger;
        
        // Construction fails at once on a null tenant context, because every refused-access audit
        // reads the caller's tenant from it.
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
    }

    /// <inheritdoc />
    public async Task<Merchant?> GetMerchantStatusAsync(string merchantId)
    {
        var merchant = await merchantRepository.GetByIdAsync(merchantId);

        // BR-47-001/BR-31-008: when a merchant is not readable in the caller's tenant — because it
        // belongs to another tenant or does not exist — audit the dead-ended access attempt as a
        // tenant-isolation authorization failure before surfacing the (non-distinguishing) NotFound.
        if (merchant is null)
        {
            // The denial is recorded before returning, so the caller gets null only after it is
            // logged, and the returned value is identical for a foreign merchant and a missing
            // one.
            await AuditRejectedAccessAsync(merchantId, "read");
        }

        return merchant;
    }

    /// <summary>
    /// Writes an authorization-failure audit record for a merchant provisioning access attempt that was
    /// dead-ended because the merchant did not resolve inside the caller's tenant (BR-47-001/002,
    /// BR-38-030, BR-31-008). When the merchant exists in another tenant the event is classified as a
    /// cross-tenant denial; otherwise it is a tenant-scoped not-found / refused access. Audit is
    /// best-effort and must never disturb the original outcome.
    /// </summary>
    private async Task AuditRejectedAccessAsync(string merchantId, string action)
    {
        var actorTenant = _tenantContext.TenantId;

        // Only probe the owning tenant when a resolved actor tenant exists; a cross-tenant denial is
        // claimed only when the probe confirms the merchant lives in a *different* non-blank tenant
        // (BR-38-030, BR-31-008) — otherwise the situation is a tenant-scoped not-found / refused access.
        var owningTenant = TenantScopeValue.IsPresent(actorTenant)
            ? await merchantRepository.GetOwningRegionAsync(merchantId)
            : null;

        // Record a cross-tenant denial when the merchant exists in a different tenant. Fall back to
        // NotFound when no other-tenant owner is confirmed.
        var crossTenant = !string.IsNullOrWhiteSpace(owningTenant)
            && !string.Equals(owningTenant, actorTenant, StringComparison.Ordinal);
        // Example: actor tenant t1 with probe result t2 gives CrossTenantDenied. A probe result of
        // t1, null or blank gives NotFound, and so does a missing actor tenant, where no probe is
        // made. The comparison is ordinal, so ids differing only in letter case count as different
        // tenants.
        var outcomeLabel = crossTenant ? "CrossTenantDenied" : "NotFound";
        var errorMessage = crossTenant
            ? $"Cross-tenant {action} refused: merchant belongs to tenant {owningTenant}"
            : $"Merchant {merchantId} not found in tenant {actorTenant ?? "(none)"}";

        // The warning sits outside the try block, so it is emitted even when the audit call below
        // fails.
        logger.LogWarning(
            "Refused merchant origin provisioning {Action} for {MerchantId}: outcome={Outcome} actorTenant={ActorTenant} targetTenant={TargetTenant}",
            action, merchantId, outcomeLabel, actorTenant ?? "(none)", owningTenant ?? "unknown");

        try
        {
            // The event type capitalises the action's first letter, so read becomes
            // MerchantOriginProvisioningRead; action must therefore be non-empty.
            await auditService.LogAsync(
                category: "Merchants",
                eventType: $"MerchantOriginProvisioning{char.ToUpperInvariant(action[0])}{action[1..]}",
                resourceType: "Merchant",
                resourceId: merchantId,
                action: action,
                success: false,
                errorMessage: errorMessage,
                details: $"actorTenant={actorTenant ?? "(none)"}; targetTenant={owningTenant ?? "unknown"}; crossTenant={crossTenant}; outcome={outcomeLabel}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to record origin provisioning access denial for merchant {MerchantId}", merchantId);
        }
    }

    private static string ComputePayloadHash(string merchantId, string? name, string? email)
    {
        // Fields are joined with a pipe and lowercased before hashing, so values differing only in
        // letter case hash the same. A null name or email adds an empty segment; merchant M1 with
        // no name and email A@x hashes the text m1||a@x.
        var raw = $"{merchantId}|{name}|{email}".ToLowerInvariant();
        var bytes = System.Text.Encoding.UTF8.GetBytes(raw);
        return System.Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static string? ParseOriginTenantId(string? body)
    {
        // A null, empty or whitespace body gives null without parsing.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The snake_case enrollment_id wins over enrollmentId when both are present; a
            // property that is not a JSON string is skipped rather than converted.
            if (root.TryGetProperty("enrollment_id", out var e) &&
                e.ValueKind == System.Text.Json.JsonValueKind.String)
                return e.GetString();
            if (root.TryGetProperty("enrollmentId", out var e2) &&
                e2.ValueKind == System.Text.Json.JsonValueKind.String)
                return e2.GetString();
        }
        catch { }
        // Malformed JSON, a non-object root or a root with neither property all end here with
        // null, since the empty catch swallows parse errors.
        return null;
    }

    private static SlmMode ParseMode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return SlmMode.Sandbox;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            var raw = (root.TryGetProperty("mode", out var m) &&
                       m.ValueKind == System.Text.Json.JsonValueKind.String)
                ? m.GetString()
                : null;
            // Only a string mode equal to live in any letter case selects Live. A missing,
            // non-string or other value such as test gives Sandbox, as do a blank body and
            // malformed JSON.
            return string.Equals(raw, "live", StringComparison.OrdinalIgnoreCase)
                ? SlmMode.Live
                : SlmMode.Sandbox;
        }
        catch { }
        return SlmMode.Sandbox;
    }
}
