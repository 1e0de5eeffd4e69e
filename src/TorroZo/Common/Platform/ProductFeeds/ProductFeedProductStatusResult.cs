namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product's status on a channel.</summary>
public class ProductFeedProductStatusResult
{
}
