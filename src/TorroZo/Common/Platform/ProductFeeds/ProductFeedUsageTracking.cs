namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product feed's usage on a day: products, operations, API calls and the estimated charge.</summary>
public class ProductFeedUsageTracking
{
    public DbObjectId ChannelId { get; set; }

    public DateTime TrackingDate { get; set; }

    public int TotalProducts { get; set; }

    public int ActiveProducts { get; set; }

    public int ProductsSynced { get; set; }

    public int ProductsUpdated { get; set; }

    public int ProductsRemoved { get; set; }

    public int TotalApiCalls { get; set; }

    public int SuccessfulApiCalls { get; set; }

    public int FailedApiCalls { get; set; }

    public decimal EstimatedCharges { get; set; }

    public Dictionary<string, int> UsageByOperation { get; set; } = new();
}
