namespace TorroZo.Common.Platform.Websites;

/// <summary>What a banner links to; its LinkValue holds the target unless it is None.</summary>
public enum BannerLinkType
{
    None,
    Url,
    Product,
    Category
}
