namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>Where a product stands on a channel; only Published products are billed.</summary>
public enum ProductFeedProductStatus
{
    Pending,
    Published,
    Failed,
    Removed
}
