/*
 * Holds one monthly billing period's charges for a product feed, from base rate and product usage
 * charges through the discount to the final amount, alongside the product counts.
 */
namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The charges of one monthly billing period of a product feed.</summary>
public class ProductFeedCurrentBillingPeriod
{
    public DbObjectId ChannelId { get; set; }

    public DateTime PeriodStart { get; set; }

    public DateTime PeriodEnd { get; set; }

    public decimal BaseRateCharge { get; set; }

    public decimal ProductUsageCharge { get; set; }

    public decimal TotalCharge { get; set; }

    public decimal DiscountApplied { get; set; }

    public decimal FinalAmount { get; set; }

    public int ProductCount { get; set; }

    public int FreeProductAllowance { get; set; }

    public int BillableProducts { get; set; }

    public bool IsCurrent { get; set; }

    /// <summary>
    /// Active while the period runs, Completed once it is over.
    /// </summary>
    public ProductFeedBillingPeriodStatus Status { get; set; }
}
