namespace TorroZo.Biz.Shipping;

/// <summary>Ranked carrier quotes kept for one rate-shopping key until they expire.</summary>
public class ShippingRateCacheEntry : BaseEntity
{
    public string CacheKey { get; set; } = string.Empty;

    public List<RateQuote> Offers { get; set; } = [];

    public DateTime ExpiresAt { get; set; }
}
