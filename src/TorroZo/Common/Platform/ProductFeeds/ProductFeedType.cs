namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A sales channel that products are fed to.</summary>
public enum ProductFeedType
{
    GoogleShopping,
    AmazonSponsored,
    FacebookMeta,
    TikTokShop
}
