namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product operation on a channel, counted for billing.</summary>
public enum ProductFeedUsageAction
{
    ProductPublished,
    ProductUpdated,
    ProductRemoved,
    InventoryUpdated,
    PriceUpdated
}
