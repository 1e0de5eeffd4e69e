namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A channel's category tree as loaded at one time.</summary>
public class ProductFeedPlatformTaxonomy : BaseEntity
{
    public ProductFeedType Platform { get; set; }

    public List<ProductFeedPlatformCategory> Categories { get; set; } = new();

    public DateTime LastUpdatedUtc { get; set; }

    public string TaxonomyVersion { get; set; } = string.Empty;
}
