/*
 * Declares merchant provisioning and status reads; ProvisionAsync takes an optional idempotency
 * key from the caller, and GetMerchantStatusAsync may return null.
 */
using TorroZo.Biz.Merchants;

namespace TorroZo.Services.Platform.Biz.Merchants;

/// <summary>
/// Coordinates merchant onboarding: provisions a merchant and reports its
/// current status.
/// </summary>
public interface IMerchantProvisioningService
{
    Task<MerchantProvisioningResult> ProvisionAsync(
        string merchantId,
        string? idempotencyKey,
        CancellationToken cancellationToken = default);

    Task<Merchant?> GetMerchantStatusAsync(string merchantId);
}
