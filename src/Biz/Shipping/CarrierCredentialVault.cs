/*
 * Stores and reads a tenant's carrier credentials, choosing between platform-shared and
 * customer-owned (BYO) configs. ResolveAsync reads the tenant's account setting to pick the mode,
 * fetches the matching config, writes an access audit entry and only then decrypts the JSON
 * credential fields. StoreAsync checks that the tenant id fits the mode, serializes and protects
 * the fields, persists a new active config and audits the creation. The two repositories and the
 * audit service are injected and used by both paths, and nothing is cached between calls.
 */
using System.Net.Http.Json;

using Microsoft.Extensions.Logging;

using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Biz.Security;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Resolves decrypted carrier credentials for a tenant and carrier code.
/// Orchestrates both platform-shared and customer BYO credential paths (BR-16-050).
/// All access is audited (BR-16-051).
/// </summary>
public class CarrierCredentialVault : IScopedService
{
    private readonly ICarrierConfigRepository _configRepository;
    private readonly ICarrierAccountSettingRepository _accountSettingRepository;
    private readonly IAuditService _auditService;
    private readonly ILogger<CarrierCredentialVault> _logger;

    public CarrierCredentialVault(
        ICarrierConfigRepository configRepository,
        ICarrierAccountSettingRepository accountSettingRepository,
        IAuditService auditService,
        ILogger<CarrierCredentialVault> logger)
    {
        _configRepository = configRepository;
        _accountSettingRepository = accountSettingRepository;
        _auditService = auditService;
        _logger = logger;
    }

    /// <summary>
    /// Resolve the active carrier config for the given tenant and carrier.
    /// Returns null when credentials are unavailable or invalidated.
    /// </summary>
    public virtual async Task<CarrierCredentials?> ResolveAsync(string tenantId, string carrierCode)
    {
        if (string.IsNullOrWhiteSpace(carrierCode))
        {
            throw new ArgumentException("Carrier code is required", nameof(carrierCode));
        }

        // A tenant with no account setting falls back to platform-shared credentials.
        var accountSetting = await _accountSettingRepository.GetAsync(tenantId, carrierCode);
        var mode = accountSetting?.AccountMode ?? CarrierAccountMode.PlatformShared;

        TorroZo.Biz.Shipping.CarrierConfig? config;

        // The three BYO precondition failures below only log a warning and return null. An audit
        // entry is written only after a config lookup has run.
        if (mode == CarrierAccountMode.CustomerOwned)
        {
            if (accountSetting == null)
            {
                _logger.LogWarning(
                    "BYO mode requested for {Carrier} but no account setting exists for tenant {Tenant}",
                    carrierCode, tenantId);
                return null;
            }

            if (accountSetting.ByoCarrierConfigId == null || accountSetting.ByoCarrierConfigId.IsNullOrEmpty())
            {
                _logger.LogWarning(
                    "BYO mode for {Carrier} tenant {Tenant} has no linked carrier config",
                    carrierCode, tenantId);
                return null;
            }

            // BYO credentials must be marked validated before use, and unvalidated ones are never
            // returned.
            if (!accountSetting.CredentialsValidated)
            {
                _logger.LogWarning(
                    "BYO credentials for {Carrier} tenant {Tenant} are not revalidated (BR-16-050)",
                    carrierCode, tenantId);
                return null;
            }

            // The BYO config is fetched by the setting's own tenant id and linked config id, not
            // by carrierCode.
            config = await _configRepository.GetByoAsync(
                accountSetting.TenantId!,
                accountSetting.ByoCarrierConfigId.ToString()!);
        }
        else
        {
            // Platform configs are looked up by carrier code alone, so tenantId only feeds the
            // audit entry.
            config = await _configRepository.GetPlatformAsync(carrierCode);
        }

        // A config that is found but inactive is treated like a missing one.
        if (config == null || !config.IsActive)
        {
            await AuditAccessAsync(tenantId, carrierCode, mode, success: false,
                error: "No active carrier config resolved");
            return null;
        }

        // Access is audited as a success before decryption, so an exception from Decrypt still
        // leaves a success entry behind.
        await AuditAccessAsync(tenantId, carrierCode, mode, success: true);

        return Decrypt(config);
    }

    /// <summary>
    /// Store encrypted carrier credentials. BYO credentials include a derived tenantId;
    /// platform credentials do not (BR-16-050).
    /// </summary>
    public virtual async Task<TorroZo.Biz.Shipping.CarrierConfig> StoreAsync(
        string tenantId,
        string carrierCode,
        CarrierAccountMode mode,
        Dictionary<string, string> credentialFields,
        bool isSandbox,
        string? webhookSecret = null,
        int? voidWindowDays = null,
        string? accountLabel = null)
    {
        if (string.IsNullOrWhiteSpace(carrierCode))
        {
            throw new ArgumentException("Carrier code is required", nameof(carrierCode));
        }

        // Platform credentials must have a null or empty tenant id. BYO credentials need a tenant
        // id that TenantScopeValue.IsPresent accepts.
        if (mode == CarrierAccountMode.PlatformShared && !string.IsNullOrEmpty(tenantId))
        {
            throw new InvalidOperationException(
                "Platform-scoped credentials must not carry a tenant id (BR-16-050)");
        }

        if (mode == CarrierAccountMode.CustomerOwned && !TenantScopeValue.IsPresent(tenantId))
        {
            throw new ArgumentException("Tenant id is required for BYO credentials", nameof(tenantId));
        }

        if (credentialFields == null || credentialFields.Count == 0)
        {
            throw new ArgumentException("At least one credential field is required", nameof(credentialFields));
        }

        // All fields are serialized to one JSON object and protected as a single string, which
        // Decrypt reverses.
        var encryptedCredentials = DataProtector.Protect(
            System.Text.Json.JsonSerializer.Serialize(credentialFields));

        var encryptedWebhookSecret = string.IsNullOrEmpty(webhookSecret)
            ? null
            : DataProtector.Protect(webhookSecret);

        // The carrier code is stored in lower case, while the default label keeps the caller's
        // casing, such as "UPS platform". The tenant id is stored as given.
        var config = new TorroZo.Biz.Shipping.CarrierConfig
        {
            TenantId = tenantId,
            CarrierCode = carrierCode.ToLowerInvariant(),
            AccountMode = mode,
            AccountLabel = accountLabel ?? $"{carrierCode} {(mode == CarrierAccountMode.PlatformShared ? "platform" : "BYO")}",
            EncryptedCredentials = encryptedCredentials,
            EncryptedWebhookSecret = encryptedWebhookSecret,
            IsSandbox = isSandbox,
            VoidWindowDays = voidWindowDays,
            IsActive = true
        };

        var created = await _configRepository.CreateAsync(config);
        // A null from the repository becomes an exception, so callers always receive a persisted
        // config.
        if (created == null)
        {
            throw new InvalidOperationException($"Failed to persist carrier config for {carrierCode}");
        }

        // This audit call has no try/catch like AuditAccessAsync, so an audit service exception
        // reaches the caller after the config has been created.
        await _auditService.LogAsync(
            category: "Shipping",
            eventType: "CarrierCredentialStored",
            resourceType: "CarrierConfig",
            resourceId: created.Id.ToString(),
            action: "Create",
            success: true,
            details: $"carrier={carrierCode};mode={mode};sandbox={isSandbox}");

        return created;
    }

    private static CarrierCredentials Decrypt(TorroZo.Biz.Shipping.CarrierConfig config)
    {
        // Reverses StoreAsync: it unprotects the string, then parses it as a JSON object of field
        // names to values.
        var plaintext = DataProtector.Unprotect(config.EncryptedCredentials);
        // A JSON null yields an empty dictionary. The copy below makes keys case-insensitive,
        // which deserialization alone does not.
        var fields = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(plaintext)
                     ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        return new CarrierCredentials
        {
            CarrierCode = config.CarrierCode,
            AccountMode = config.AccountMode,
            IsSandbox = config.IsSandbox,
            Fields = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase)
        };
    }

    private async Task AuditAccessAsync(
        string? tenantId,
        string carrierCode,
        CarrierAccountMode mode,
        bool success,
        string? error = null)
    {
        // Audit failures are logged and swallowed, so the audit service cannot block a credential
        // read.
        try
        {
            // Access entries use tenant and carrier as the entity id, such as "t1:ups", because no
            // config id exists on the failure path.
            await _auditService.LogAsync(
                category: "Shipping",
                eventType: "CarrierCredentialAccess",
                resourceType: "CarrierConfig",
                resourceId: $"{tenantId}:{carrierCode}",
                action: "Read",
                success: success,
                errorMessage: error,
                details: $"carrier={carrierCode};mode={mode}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to audit carrier credential access for {Carrier}", carrierCode);
        }
    }
}
