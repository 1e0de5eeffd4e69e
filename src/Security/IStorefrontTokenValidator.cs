/*
 * Checks a storefront token, which may be null, against the merchant tenant id the caller expects.
 */
namespace TorroZo.Services.Platform.Security;

public interface IStorefrontTokenValidator
{
    Task<StorefrontTokenValidationResult> ValidateAsync(string? token, string expectedMerchantTenantId);
}
