namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>An offer applied to a subscription: a percentage or fixed discount for some billing cycles (or for good).</summary>
public class SubscriptionAppliedOffer
{
    public DbObjectId? SalesOfferId { get; set; }
    public string OfferName { get; set; } = string.Empty;
    public string? CouponCode { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsPercentage { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>How many billing cycles the offer lasts; null for as long as it is active.</summary>
    public int? DurationBillingCycles { get; set; }
    public int BillingCyclesConsumed { get; set; }
    public DateTime? EndedOnUtc { get; set; }
    public OfferEndReason? EndReason { get; set; }
}
