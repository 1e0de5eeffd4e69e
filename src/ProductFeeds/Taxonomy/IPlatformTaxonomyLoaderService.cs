using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Taxonomy;

/// <summary>Loads a channel's taxonomy from its source; null when it cannot.</summary>
public interface IPlatformTaxonomyLoaderService
{
    Task<ProductFeedPlatformTaxonomy?> LoadTaxonomyAsync(ProductFeedType platform);
}
