using TorroZo.Biz.Apex;

namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// Result of a tenant-scoped payment-setup lookup. Distinguishes an unknown /
/// unauthorized merchant from a merchant that is real but has no setup request
/// yet.
/// </summary>
public sealed record MerchantPaymentSetupLookup(
    bool MerchantFound,
    MerchantPaymentSetupRequest? Setup);
