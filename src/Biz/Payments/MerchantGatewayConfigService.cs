/*
 * Keeps one stored gateway configuration per merchant and gateway. ConfigureAsync resolves the
 * gateway code through GatewayCatalog, checks the merchant through MerchantExistsAsync, builds the
 * row on top of any existing one and upserts it. ListAsync and GetAsync read rows straight from
 * the config repository. MerchantExistsAsync misses, whether in AuthorizeReadAsync or
 * ConfigureAsync, go to AuditDeniedAsync, which looks up the merchant's owning region to label the
 * refusal NotFound or CrossTenantDenied. Credential values only reach storage through
 * DataProtector.Protect, and audit entries carry a field count and a flag, never the values.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Payments;
using TorroZo.Common.Platform.Biz.Security;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Payments;
using TorroZo.Services.Platform.Biz.Orion.Contracts;
using System.Text.Json;

namespace TorroZo.Services.Platform.Biz.Payments;

/// <summary>
/// Merchant-domain bounded context for per-merchant payment gateway configuration.
///
/// One persisted config per (merchant, gateway). Gateway codes are resolved against
/// <see cref="GatewayCatalog"/> and credentials are stored only as an encrypted blob.
/// Changes are audited without recording credentials.
///
/// Merchant resolution goes through IMerchantRepository. A merchant that does not
/// resolve is refused; the refusal is audited as either NOT FOUND or CROSS-TENANT.
/// </summary>
public class MerchantGatewayConfigService : IScopedService
{
    private readonly IMerchantGatewayConfigRepository _configRepository;
    private readonly IMerchantRepository _merchantRepository;
    private readonly IAuditService _auditService;
    private readonly ILogger<MerchantGatewayConfigService> _logger;
    private readonly ITenantContext _tenantContext;

    /// <summary>
    /// Every audit entry uses these as its category and resource type, and ResourceGatewayConfig
    /// also prefixes the event type of successful changes.
    /// </summary>
    private const string AuditCategory = "Payments";
    private const string ResourceGatewayConfig = "MerchantGatewayConfig";

    public MerchantGatewayConfigService(
        IMerchantGatewayConfigRepository configRepository,
        IMerchantRepository merchantRepository,
        IAuditService auditService,
        ILogger<MerchantGatewayConfigService> logger,
        ITenantContext tenantContext)
    {
        _configRepository = configRepository;
        _merchantRepository = merchantRepository;
        _auditService = auditService;
        _logger = logger;
        // The tenant context is read when recording denials, so a missing one fails here at
        // construction rather than in the middle of a refusal.
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
    }

    /// <summary>
    /// Confirms the merchant resolves through the merchant repository.
    /// </summary>
    public async Task<bool> MerchantExistsAsync(string merchantId)
    {
        // Null, empty or whitespace IDs return false without a repository call.
        if (string.IsNullOrWhiteSpace(merchantId))
        {
            return false;
        }

        var merchant = await _merchantRepository.GetByIdAsync(merchantId);
        return merchant != null;
    }

    /// <summary>
    /// Authorizes a read against a merchant, auditing the refusal when it fails.
    /// Returns false when the merchant does not resolve.
    /// </summary>
    public async Task<bool> AuthorizeReadAsync(string merchantId, string action = "read")
    {
        // A resolving merchant is allowed with no audit entry; only a refusal is recorded.
        if (await MerchantExistsAsync(merchantId))
        {
            return true;
        }

        await AuditDeniedAsync(merchantId, action);
        return false;
    }

    /// <summary>Lists all persisted gateway configs for a merchant.</summary>
    public async Task<List<MerchantGatewayConfig>> ListAsync(string merchantId)
    {
        return await _configRepository.ListByMerchantAsync(merchantId);
    }

    /// <summary>Gets one gateway's config for a merchant, or null when not configured.</summary>
    public async Task<MerchantGatewayConfig?> GetAsync(string merchantId, string gatewayCode)
    {
        return await _configRepository.GetAsync(merchantId, gatewayCode);
    }

    /// <summary>
    /// Creates or updates a gateway configuration. Validates the gateway code and the
    /// merchant before persisting. Supplying credentials replaces the stored set;
    /// omitting them keeps the existing encrypted blob, which is only allowed when the
    /// gateway is already configured. Emits an audit entry naming the performed action.
    /// </summary>
    public async Task<GatewayConfigResult> ConfigureAsync(string merchantId, MerchantGatewayConfigRequestDto dto, string action)
    {
        // A null request throws before any lookup or audit entry.
        ArgumentNullException.ThrowIfNull(dto);

        // Resolve the code against the catalog so lookups use the catalog's code.
        if (!GatewayCatalog.TryResolve(dto.GatewayCode, out var definition))
        {
            // This runs before the merchant check, so an unsupported gateway is reported as such
            // even for an unknown merchant, and no denial is audited.
            throw new PaymentRuleRefusalException(
                "UNSUPPORTED_GATEWAY",
                $"Unsupported payment gateway '{dto.GatewayCode}'. Supported gateways: {string.Join(", ", GatewayCatalog.Codes)}.");
        }

        // An unknown merchant is returned as an outcome, not thrown, after the denial audit has
        // recorded which of the two causes applied.
        if (!await MerchantExistsAsync(merchantId))
        {
            await AuditDeniedAsync(merchantId, action);
            return new GatewayConfigResult(GatewayConfigOutcome.MerchantNotFound);
        }

        // The row is looked up and later stored under the catalog definition's code, not the raw
        // request text.
        var existing = await _configRepository.GetAsync(merchantId, definition.Code);

        // A null or empty dictionary counts as no credentials. For example, Credentials = {} keeps
        // the stored blob on an existing config, but is refused for a first-time one.
        var replaceCredentials = dto.Credentials is { Count: > 0 };
        if (!replaceCredentials && existing == null)
        {
            throw new PaymentRuleRefusalException(
                "GATEWAY_CREDENTIALS_REQUIRED",
                "Credentials are required when configuring a gateway for the first time.");
        }

        // The row is rebuilt on every call. A blank DisplayName falls back to the catalog's name,
        // and any other value is trimmed, so "  Main  " becomes "Main". IsActive and IsSandbox
        // always come from the request, even on updates.
        var config = new MerchantGatewayConfig
        {
            MerchantId = merchantId,
            GatewayCode = definition.Code,
            DisplayName = string.IsNullOrWhiteSpace(dto.DisplayName)
                ? definition.DisplayName
                : dto.DisplayName.Trim(),
            IsActive = dto.IsActive,
            IsSandbox = dto.IsSandbox,
            // Preserve existing credentials unless a new set is supplied.
            EncryptedCredentials = existing?.EncryptedCredentials ?? string.Empty,
            CredentialFieldNames = existing != null ? [.. existing.CredentialFieldNames] : []
        };

        // The whole dictionary is serialized and protected as one blob, so it replaces the stored
        // set rather than merging into it. Names are sorted ordinally, so keys "secret" and "Key"
        // become ["Key", "secret"], because uppercase sorts first.
        if (replaceCredentials)
        {
            config.EncryptedCredentials = DataProtector.Protect(
                JsonSerializer.Serialize(dto.Credentials));
            config.CredentialFieldNames = dto.Credentials!.Keys
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
        }

        // A null upsert result becomes PersistenceFailed and writes no audit entry.
        var persisted = await _configRepository.UpsertAsync(config);
        if (persisted == null)
        {
            return new GatewayConfigResult(GatewayConfigOutcome.PersistenceFailed);
        }

        // The event type is built from the action, so "create" gives
        // "MerchantGatewayConfigCreate".
        await LogAuditAsync(
            eventType: ResourceGatewayConfig + Capitalize(action),
            resourceId: persisted.Id.ToString(),
            action: action,
            success: true,
            details: $"merchant={merchantId};gateway={definition.Code};sandbox={dto.IsSandbox};active={dto.IsActive};credentialFields={persisted.CredentialFieldNames.Count}",
            newValues: $"Gateway: {definition.Code}, Active: {dto.IsActive}, Sandbox: {dto.IsSandbox}, CredentialsUpdated: {replaceCredentials}");

        return new GatewayConfigResult(GatewayConfigOutcome.Success, persisted);
    }

    /// <summary>
    /// A blank ID skips the region lookup. A merchant with no owning region is labelled NotFound.
    /// The comparison is ordinal, so a region differing from the caller's tenant only in case is
    /// still CrossTenantDenied.
    /// </summary>
    private async Task AuditDeniedAsync(string merchantId, string action)
    {
        // Two distinguishable denial causes: NOT FOUND when no other tenant owns the
        // merchant; CROSS-TENANT when its owning region differs from the caller's tenant.
        var callerTenant = _tenantContext.TenantId;
        var owningRegion = string.IsNullOrWhiteSpace(merchantId)
            ? null
            : await _merchantRepository.GetOwningRegionAsync(merchantId);
        var crossTenant = !string.IsNullOrWhiteSpace(owningRegion) &&
                          !string.Equals(owningRegion, callerTenant, StringComparison.Ordinal);
        var outcome = crossTenant ? "CrossTenantDenied" : "NotFound";

        // Missing values are logged as "(none)" for the caller and "unknown" for the target.
        _logger.LogWarning(
            "Refused gateway config {Action} for merchant {MerchantId}: outcome={Outcome} actorTenant={ActorTenant} targetTenant={TargetTenant}",
            action, merchantId, outcome, callerTenant ?? "(none)", owningRegion ?? "unknown");

        await LogAuditAsync(
            eventType: "MerchantGatewayConfigAccessDenied",
            resourceId: merchantId,
            action: action,
            success: false,
            errorMessage: crossTenant
                ? $"Cross-tenant {action} refused: merchant belongs to tenant {owningRegion}"
                : $"Merchant {merchantId} not found in tenant {callerTenant ?? "(none)"}",
            details: $"actorTenant={callerTenant ?? "(none)"}; targetTenant={owningRegion ?? "unknown"}; crossTenant={crossTenant}; outcome={outcome}");
    }

    /// <summary>
    /// Only the first character is upper-cased, with invariant culture, so "update" becomes
    /// "Update". Null or empty input is returned unchanged.
    /// </summary>
    private static string Capitalize(string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Any exception from the audit service is logged and swallowed, so an audit failure never
    /// changes the result the caller gets.
    /// </summary>
    private async Task LogAuditAsync(string eventType, string resourceId, string action, bool success,
        string? errorMessage = null, string? details = null, string? oldValues = null, string? newValues = null)
    {
        try
        {
            await _auditService.LogAsync(
                AuditCategory, eventType, ResourceGatewayConfig, resourceId, action, success,
                errorMessage, details, oldValues, newValues);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record {EventType} audit event for merchant {MerchantId}", eventType, resourceId);
        }
    }
}
