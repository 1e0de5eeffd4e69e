namespace TorroZo.Biz.OmniChannel;

/// <summary>
/// A merchant's rate with a shipping provider: cost is the custom rate times the weight. The
/// merchant is known by its name, which the service also passes as the merchant id.
/// </summary>
public class MerchantShippingProvider : BaseEntity
{
    public string MerchantName { get; set; } = string.Empty;

    public string ProviderName { get; set; } = string.Empty;

    public decimal CustomRate { get; set; }

    public bool IsActive { get; set; } = true;
}
