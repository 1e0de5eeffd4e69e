namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A stock change sent to a channel.</summary>
public class ProductFeedInventoryUpdate
{
}
