namespace TorroZo.Biz.OmniChannel;

/// <summary>
/// Who a sale is attributed to: the platform (a charged promotion, which bears the platform
/// commission) or the merchant (recorded, but charged no platform commission).
/// </summary>
public enum AttributionClass
{
    MerchantReported,
    PlatformAttributed
}
