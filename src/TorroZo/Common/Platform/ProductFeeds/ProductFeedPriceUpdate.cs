namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A price change sent to a channel.</summary>
public class ProductFeedPriceUpdate
{
}
