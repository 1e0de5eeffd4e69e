/*
 * Declares the per-channel taxonomy operations: lookups by category id, text search, walking the
 * tree from roots to children, and managing a cache of the loaded taxonomy.
 */
using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Taxonomy;

/// <summary>Looks up and searches the categories of a channel's taxonomy.</summary>
public interface IPlatformTaxonomyService
{
    /// <summary>
    /// The id lookups take the category id as the string the taxonomy carries; their nullable
    /// results allow for an id it does not hold.
    /// </summary>
    Task<ProductFeedPlatformCategory?> GetPlatformCategoryAsync(ProductFeedType platform, string categoryId);

    Task<string?> GetPlatformCategoryNameAsync(ProductFeedType platform, string categoryId);

    Task<string?> GetPlatformCategoryPathAsync(ProductFeedType platform, string categoryId);

    /// <summary>
    /// When the caller leaves maxResults out, it is 20.
    /// </summary>
    Task<List<ProductFeedPlatformCategory>> SearchPlatformCategoriesAsync(ProductFeedType platform, string searchQuery,
        int maxResults = 20);

    Task<List<ProductFeedPlatformCategory>> GetRootCategoriesAsync(ProductFeedType platform);

    Task<List<ProductFeedPlatformCategory>> GetChildCategoriesAsync(ProductFeedType platform, string parentCategoryId);

    Task<ProductFeedPlatformTaxonomy> GetTaxonomyAsync(ProductFeedType platform);

    Task<bool> RefreshTaxonomyCacheAsync(ProductFeedType platform);

    Task<TaxonomyCacheStatus> GetCacheStatusAsync(ProductFeedType platform);
}
