using TorroZo.Biz.Slm;

namespace TorroZo.Biz.Merchants;

/// <summary>
/// The outcome of provisioning a merchant at Origin: the Origin tenant (enrolment) id and the mode
/// it runs in, whether the answer replays an earlier call with the same idempotency key, or why it failed.
/// </summary>
public record MerchantProvisioningResult(
    bool Success,
    string MerchantId,
    string? OriginTenantId = null,
    SlmMode Mode = SlmMode.Sandbox,
    bool Replayed = false,
    string? Error = null)
{
    public static MerchantProvisioningResult Fail(string merchantId, string error) => new(false, merchantId, Error: error);
}
