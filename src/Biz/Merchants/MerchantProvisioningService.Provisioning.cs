using TorroZo.Biz.Merchants;
using TorroZo.Biz.Slm;
using TorroZo.Data.Platform.Biz.Slm;
using TorroZo.Services.Platform.Identity;

namespace TorroZo.Services.Platform.Biz.Merchants;

public partial class MerchantProvisioningService
{
    /// <summary>
    /// Enrols the merchant at Origin Auth and records the Origin tenant it gets. A call with an
    /// idempotency key seen before (within <see cref="IdempotencyTtl"/>) for the same merchant and
    /// details replays the earlier answer; with other details it fails. A new sandbox tenant is
    /// refused once the merchant holds the sandbox ceiling (nexus:slm:sandbox:ceilings).
    /// </summary>
    public async Task<MerchantProvisioningResult> ProvisionAsync(
        string merchantId, string? idempotencyKey, CancellationToken cancellationToken = default)
    {
        var merchant = await merchantRepository.GetByIdAsync(merchantId);
        if (merchant is null)
        {
            await AuditRejectedAccessAsync(merchantId, "provision");
            return MerchantProvisioningResult.Fail(merchantId, "MERCHANT_NOT_FOUND");
        }

        var payloadHash = ComputePayloadHash(merchantId, merchant.BusinessName, merchant.Email);
        var hasKey = !string.IsNullOrWhiteSpace(idempotencyKey);
        if (hasKey && await idempotencyRepository.GetAsync(idempotencyKey!) is { } earlier)
        {
            return earlier.MerchantId == merchantId && earlier.PayloadHash == payloadHash
                ? new MerchantProvisioningResult(true, merchantId, earlier.OriginTenantId, earlier.Mode, Replayed: true)
                : MerchantProvisioningResult.Fail(merchantId, "IDEMPOTENCY_KEY_CONFLICT");
        }

        var ceiling = slmConfigProvider.Slm.Sandbox.MaxSandboxTenantsPerMerchant;
        if (await quotaRepository.GetSandboxTenantCountAsync(merchantId) >= ceiling)
        {
            logger.LogWarning("Sandbox quota reached for merchant {MerchantId} ({Ceiling})", merchantId, ceiling);
            return MerchantProvisioningResult.Fail(merchantId, "SANDBOX_QUOTA_EXCEEDED");
        }

        OriginAuthResult enrolment;
        try
        {
            enrolment = await originClient.EnrollAsync(new OriginEnrollmentRequest
            {
                ContactEmail = merchant.Email,
                ContactName = merchant.BusinessName,
                Organisation = merchant.BusinessName,
                Region = merchant.Region
            }, hasKey ? idempotencyKey! : Guid.NewGuid().ToString("N"), cancellationToken);
        }
        catch (IdempotencyKeyConflictException)
        {
            return MerchantProvisioningResult.Fail(merchantId, "IDEMPOTENCY_KEY_CONFLICT");
        }

        var originTenantId = enrolment.IsSuccess ? ParseOriginTenantId(enrolment.RawBody) : null;
        if (originTenantId is null)
        {
            var error = enrolment.ErrorCode ?? (enrolment.IsSuccess ? "ORIGIN_RESPONSE_INVALID" : $"ORIGIN_HTTP_{(int)enrolment.StatusCode}");
            await auditService.LogAsync(AuditCategory, "MerchantOriginProvisioning", AuditResource, merchantId, "provision",
                success: false, errorMessage: error, cancellationToken: cancellationToken);
            return MerchantProvisioningResult.Fail(merchantId, error);
        }

        var mode = ParseMode(enrolment.RawBody);
        await crossRefRepository.CreateAsync(new OriginCrossReference { MerchantId = merchantId, OriginTenantId = originTenantId, Mode = mode, Region = merchant.Region });
        if (mode == SlmMode.Sandbox)
            await quotaRepository.IncrementSandboxTenantsAsync(merchantId);
        if (hasKey)
        {
            await idempotencyRepository.CreateAsync(new SlmProvisioningIdempotencyRecord
            {
                IdempotencyKey = idempotencyKey!, MerchantId = merchantId, PayloadHash = payloadHash,
                OriginTenantId = originTenantId, Mode = mode, ExpiresAtUtc = DateTime.UtcNow + IdempotencyTtl
            });
        }

        await auditService.LogAsync(AuditCategory, "MerchantOriginProvisioning", AuditResource, merchantId, "provision",
            details: $"originTenantId={originTenantId}; mode={mode}", cancellationToken: cancellationToken);
        return new MerchantProvisioningResult(true, merchantId, originTenantId, mode);
    }
}
