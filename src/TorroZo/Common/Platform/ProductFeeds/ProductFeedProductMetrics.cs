namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product's performance on a channel over a period.</summary>
public class ProductFeedProductMetrics
{
}
