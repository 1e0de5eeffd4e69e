namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>An offer as it was applied to one billing: its discount and the cycle number it was in.</summary>
public class BillingOfferSnapshot
{
    public DbObjectId? SalesOfferId { get; set; }
    public string OfferName { get; set; } = string.Empty;
    public string? CouponCode { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public int BillingCycleNumber { get; set; }
}
