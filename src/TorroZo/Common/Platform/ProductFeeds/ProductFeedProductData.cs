namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product as sent to a channel.</summary>
public class ProductFeedProductData
{
}
