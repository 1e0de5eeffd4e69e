namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>How a product's category maps to a channel's category.</summary>
public class ProductFeedCategoryMap
{
}
