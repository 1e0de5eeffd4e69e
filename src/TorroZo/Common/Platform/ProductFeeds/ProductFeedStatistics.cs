/*
 * Counts a product feed's operations by kind and its API calls by outcome, with the time of the
 * latest activity; each ProductFeed holds one in its Statistics.
 */
namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The operation and API call counters of a product feed.</summary>
public class ProductFeedStatistics
{
    public int TotalProductsPublished { get; set; }

    public int TotalProductsUpdated { get; set; }

    public int TotalProductsRemoved { get; set; }

    public int TotalInventoryUpdates { get; set; }

    public int TotalPriceUpdates { get; set; }

    public int TotalApiCalls { get; set; }

    public int SuccessfulApiCalls { get; set; }

    public int FailedApiCalls { get; set; }

    public DateTime? LastActivityUtc { get; set; }
}
