namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The outcome of publishing a product to a channel.</summary>
public class ProductFeedPublishResult
{
}
