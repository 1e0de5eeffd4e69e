namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A merchant's product feed to one sales channel: its usage counters and its billing terms.</summary>
public class ProductFeed : BaseEntity
{
    public ProductFeedStatistics Statistics { get; set; } = new();

    public ProductFeedBillingConfig BillingConfig { get; set; } = new();

    public DateTime? LastBillingCalculationUtc { get; set; }
}
