/*
 * Lists the payout speed options that PayoutSpeedCatalog deems chargeable and stores the selected
 * speed through the setting repository. SelectAsync checks support through the catalog, and checks
 * Instant through GetAvailableOptionAsync, the same chargeable filter used for listing. It then
 * upserts the setting and writes an audit entry. The tenant context is read only to stamp audit
 * details, and audit failures are logged and swallowed, so a saved selection is still returned.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Payments;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Orion.Contracts;

namespace TorroZo.Services.Platform.Biz.Payments;

/// <summary>
/// Platform payout-speed catalog and merchant selection.
///
/// Selection validates the speed (supported + chargeable), persists the per-merchant
/// setting, and audits without auth tokens or credentials.
/// </summary>
public class PayoutSpeedService : IScopedService
{
    private readonly IPayoutSpeedOptionRepository _optionRepository;
    private readonly IPayoutSpeedSettingRepository _settingRepository;
    private readonly IAuditService _auditService;
    private readonly ILogger<PayoutSpeedService> _logger;
    private readonly ITenantContext _tenantContext;

    /// <summary>
    /// These are fixed for every audit entry this service writes.
    /// </summary>
    private const string AuditCategory = "Payments";
    private const string ResourcePayoutSpeed = "PayoutSpeed";

    public PayoutSpeedService(
        IPayoutSpeedOptionRepository optionRepository,
        IPayoutSpeedSettingRepository settingRepository,
        IAuditService auditService,
        ILogger<PayoutSpeedService> logger,
        ITenantContext tenantContext)
    {
        _optionRepository = optionRepository;
        _settingRepository = settingRepository;
        _auditService = auditService;
        _logger = logger;
        // The tenant context is dereferenced on every audit write, so a null one fails here at
        // construction.
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
    }

    // ========================================================================
    // Payout speed catalog
    // ========================================================================

    // Only chargeable speeds, as decided by PayoutSpeedCatalog, are offered/selectable.
    public async Task<List<PayoutSpeedOption>> ListAvailableOptionsAsync()
    {
        // Every option is loaded and then filtered in memory, with IsChargeable used as the
        // predicate.
        var options = await _optionRepository.ListAsync();
        return options.Where(PayoutSpeedCatalog.IsChargeable).ToList();
    }

    public async Task<PayoutSpeedOption?> GetAvailableOptionAsync(PayoutSpeed speed)
    {
        // Whatever the repository returns goes to IsChargeable unchanged. The option is returned
        // only when that check passes; otherwise the result is null, which callers treat as
        // unavailable.
        var option = await _optionRepository.GetBySpeedAsync(speed);
        return PayoutSpeedCatalog.IsChargeable(option) ? option : null;
    }

    // ========================================================================
    // Merchant selection
    // ========================================================================

    public async Task<PayoutSpeedSetting?> GetSelectionAsync()
    {
        // Returns the stored setting as is, without re-checking it against current availability.
        return await _settingRepository.GetAsync();
    }

    /// <summary>
    /// Validates and persists the merchant's payout speed selection. Throws a
    /// <see cref="PaymentRuleRefusalException"/> for an unsupported speed or for
    /// selecting Instant when it is not available, and an <see cref="TorroZoException"/>
    /// with status 500 when persistence fails. Audits without auth tokens or credentials.
    /// </summary>
    public async Task<PayoutSpeedSetting> SelectAsync(PayoutSpeed speed)
    {
        // Support is checked before availability, so an unsupported speed always gets
        // UNSUPPORTED_PAYOUT_SPEED.
        if (!PayoutSpeedCatalog.IsSupported(speed))
        {
            throw new PaymentRuleRefusalException(
                "UNSUPPORTED_PAYOUT_SPEED",
                $"Invalid payout speed. Supported values: {PayoutSpeedCatalog.SupportedDescription}.");
        }

        // Only Instant is checked against availability here; any other supported speed goes
        // straight to persistence.
        if (speed == PayoutSpeed.Instant && await GetAvailableOptionAsync(PayoutSpeed.Instant) == null)
        {
            throw new PaymentRuleRefusalException(
                "PAYOUT_SPEED_UNAVAILABLE",
                "Instant payout is not available for this merchant.");
        }

        // The setting carries only the speed, and the repository upsert decides whether a row is
        // created or updated.
        var setting = new PayoutSpeedSetting { Speed = speed };
        var persisted = await _settingRepository.UpsertAsync(setting);
        if (persisted == null)
        {
            // A null upsert result surfaces as a 500 error, and no audit entry is written.
            throw new TorroZoException(
                "Failed to persist the selected payout speed.",
                "PAYOUT_SPEED_PERSIST_FAILED",
                null,
                500);
        }

        // The old value is not read, so oldValues is null; newValues reads, for example, "Speed:
        // Instant".
        await LogAuditAsync("PayoutSpeedSelected", persisted.Id.ToString(), null, $"Speed: {speed}");

        return persisted;
    }

    /// <summary>
    /// The action is fixed as "update" and success as true. Details carry the ambient tenant, or
    /// "(none)" when absent.
    /// </summary>
    private async Task LogAuditAsync(string eventType, string resourceId, string? oldValues = null, string? newValues = null)
    {
        try
        {
            await _auditService.LogAsync(
                AuditCategory,
                eventType,
                ResourcePayoutSpeed,
                resourceId,
                "update",
                true,
                null,
                $"tenant={_tenantContext.TenantId ?? "(none)"}",
                oldValues,
                newValues);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record {EventType} audit event for payout speed", eventType);
        }
    }
}
