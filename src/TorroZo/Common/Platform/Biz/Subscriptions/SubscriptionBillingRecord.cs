namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>The billing of one subscription period: amounts, discounts, payment outcome and invoice PDF.</summary>
public class SubscriptionBillingRecord : BaseEntity
{
    public DbObjectId SubscriptionId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CustomerId { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
    public DateTime BillingDate { get; set; }
    public decimal RegularAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>The amount charged: the regular amount less the discounts, never below zero.</summary>
    public decimal Amount { get; set; }
    public string CurrencyCode { get; set; } = "GBP";
    public List<BillingOfferSnapshot>? AppliedOffers { get; set; }
    public new BillingStatus Status { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public string? InvoicePdfJobId { get; set; }
    public string? InvoicePdfUrl { get; set; }
    public string? ErrorMessage { get; set; }
    public string? PaymentMethodType { get; set; }
    public string? TransactionId { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? LastAttemptDateUtc { get; set; }
    public DateTime? NextRetryDateUtc { get; set; }
}
