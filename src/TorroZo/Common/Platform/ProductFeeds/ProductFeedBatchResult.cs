namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The outcome of publishing several products to a channel.</summary>
public class ProductFeedBatchResult
{
}
