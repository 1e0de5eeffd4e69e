/*
 * Answers category lookups for a product feed platform (by id, by search text, roots, children)
 * from that platform's whole category taxonomy. An in-memory cache sits in front of a repository,
 * and the repository copy is replaced from the loader when it is missing or older than 24 hours.
 * Each query method first calls GetTaxonomyAsync, then caches its own derived result under a key
 * built from the platform and its arguments. Failures are logged and returned as null, an empty
 * list or an empty taxonomy, not thrown.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Data.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Taxonomy;

/// <summary>
/// Service for managing product feed platform taxonomies and category mappings
/// </summary>
public class PlatformTaxonomyService : IPlatformTaxonomyService
{
    /// <summary>
    /// The whole taxonomy, root lists and child lists live six hours in memory, while search
    /// results and single-category lookups live thirty minutes. Repository staleness is judged
    /// separately, by the 24-hour rule in IsTaxonomyStale.
    /// </summary>
    private static readonly TimeSpan TaxonomyCacheExpiry = TimeSpan.FromHours(6);
    private static readonly TimeSpan SearchCacheExpiry = TimeSpan.FromMinutes(30);

    private readonly ILogger<PlatformTaxonomyService> _logger;
    private readonly IMemoryCache _memoryCache;
    private readonly IPlatformTaxonomyRepository _taxonomyRepository;
    private readonly IPlatformTaxonomyLoaderService _taxonomyLoader;

    public PlatformTaxonomyService(
        ILogger<PlatformTaxonomyService> logger,
        IMemoryCache memoryCache,
        IPlatformTaxonomyRepository taxonomyRepository,
        IPlatformTaxonomyLoaderService taxonomyLoader)
    {
        _logger = logger;
        _memoryCache = memoryCache;
        _taxonomyRepository = taxonomyRepository;
        _taxonomyLoader = taxonomyLoader;
    }

    /// <summary>
    /// Gets platform category information by category ID
    /// </summary>
    public async Task<ProductFeedPlatformCategory?> GetPlatformCategoryAsync(
        ProductFeedType platform,
        string categoryId)
    {
        try
        {
            // The platform is part of the key, so the same category id on two platforms gets
            // separate entries. Only found categories are cached, so an unknown id scans the
            // taxonomy again on every call.
            var cacheKey = $"platform_category:{platform}:{categoryId}";

            if (_memoryCache.TryGetValue(cacheKey, out ProductFeedPlatformCategory? cached))
            {
                return cached;
            }

            // GetTaxonomyAsync handles its own errors and returns an empty taxonomy instead, so a
            // failed load shows up here as a null result.
            var taxonomy = await GetTaxonomyAsync(platform);
            // Ordinal, case-sensitive match on the id; if the taxonomy holds duplicate ids, the
            // first in list order wins.
            var category = taxonomy.Categories.FirstOrDefault(c => c.CategoryId == categoryId);

            if (category != null)
            {
                _memoryCache.Set(cacheKey, category, SearchCacheExpiry);
            }

            return category;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting platform category {CategoryId} for {Platform}", categoryId, platform);
            return null;
        }
    }

    /// <summary>
    /// Gets platform category display name by category ID
    /// </summary>
    public async Task<string?> GetPlatformCategoryNameAsync(
        ProductFeedType platform,
        string categoryId)
    {
        var category = await GetPlatformCategoryAsync(platform, categoryId);
        // Null both when the id is unknown and when the lookup failed.
        return category?.CategoryName;
    }

    /// <summary>
    /// Gets full category path for a platform category ID
    /// </summary>
    public async Task<string?> GetPlatformCategoryPathAsync(
        ProductFeedType platform,
        string categoryId)
    {
        var category = await GetPlatformCategoryAsync(platform, categoryId);
        return category?.CategoryPath;
    }

    /// <summary>
    /// Searches platform categories by name with fuzzy matching
    /// </summary>
    public async Task<List<ProductFeedPlatformCategory>> SearchPlatformCategoriesAsync(
        ProductFeedType platform,
        string searchQuery,
        int maxResults = 20)
    {
        try
        {
            // The query is lowercased in the key, so "Shoes" and "shoes" share one entry;
            // maxResults is in the key too, so different limits are cached separately. Empty
            // result lists are cached as well.
            var cacheKey = $"platform_search:{platform}:{searchQuery.ToLowerInvariant()}:{maxResults}";

            if (_memoryCache.TryGetValue(cacheKey, out List<ProductFeedPlatformCategory>? cached))
            {
                return cached ?? new List<ProductFeedPlatformCategory>();
            }

            var taxonomy = await GetTaxonomyAsync(platform);
            var query = searchQuery.ToLowerInvariant();

            // Keeps categories whose name or path contains the query, then sorts ascending by
            // CalculateSearchScore, so lower scores come first. Example for "shoe": name "Shoes"
            // scores 2, name "Running Shoes" scores 3, and "Sneakers" under a path with "Shoes"
            // scores 4. OrderBy is stable, so ties keep taxonomy order. A maxResults of zero or
            // less gives an empty list.
            var results = taxonomy.Categories
                .Where(c => c.CategoryName.ToLowerInvariant().Contains(query) ||
                           c.CategoryPath.ToLowerInvariant().Contains(query))
                .OrderBy(c => CalculateSearchScore(c, query))
                .Take(maxResults)
                .ToList();

            _memoryCache.Set(cacheKey, results, SearchCacheExpiry);

            _logger.LogDebug("Found {Count} categories for search '{Query}' on {Platform}",
                results.Count, searchQuery, platform);

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching platform categories for '{Query}' on {Platform}", searchQuery, platform);
            return new List<ProductFeedPlatformCategory>();
        }
    }

    /// <summary>
    /// Gets root level categories for a platform
    /// </summary>
    public async Task<List<ProductFeedPlatformCategory>> GetRootCategoriesAsync(ProductFeedType platform)
    {
        try
        {
            var cacheKey = $"platform_roots:{platform}";

            if (_memoryCache.TryGetValue(cacheKey, out List<ProductFeedPlatformCategory>? cached))
            {
                return cached ?? new List<ProductFeedPlatformCategory>();
            }

            var taxonomy = await GetTaxonomyAsync(platform);
            // A category counts as a root if it is level 1 or has no parent id; either condition
            // alone is enough.
            var roots = taxonomy.Categories
                .Where(c => c.Level == 1 || string.IsNullOrEmpty(c.ParentCategoryId))
                .OrderBy(c => c.CategoryName)
                .ToList();

            _memoryCache.Set(cacheKey, roots, TaxonomyCacheExpiry);
            return roots;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting root categories for {Platform}", platform);
            return new List<ProductFeedPlatformCategory>();
        }
    }

    /// <summary>
    /// Gets child categories for a given parent category
    /// </summary>
    public async Task<List<ProductFeedPlatformCategory>> GetChildCategoriesAsync(
        ProductFeedType platform,
        string parentCategoryId)
    {
        try
        {
            var cacheKey = $"platform_children:{platform}:{parentCategoryId}";

            if (_memoryCache.TryGetValue(cacheKey, out List<ProductFeedPlatformCategory>? cached))
            {
                return cached ?? new List<ProductFeedPlatformCategory>();
            }

            var taxonomy = await GetTaxonomyAsync(platform);
            // Ordinal equality on ParentCategoryId. A null argument matches only categories whose
            // parent is null, not ones whose parent is an empty string.
            var children = taxonomy.Categories
                .Where(c => c.ParentCategoryId == parentCategoryId)
                .OrderBy(c => c.CategoryName)
                .ToList();

            _memoryCache.Set(cacheKey, children, TaxonomyCacheExpiry);
            return children;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting child categories for parent {ParentId} on {Platform}", parentCategoryId, platform);
            return new List<ProductFeedPlatformCategory>();
        }
    }

    /// <summary>
    /// Gets full taxonomy for a platform
    /// </summary>
    public async Task<ProductFeedPlatformTaxonomy> GetTaxonomyAsync(ProductFeedType platform)
    {
        try
        {
            var cacheKey = $"platform_taxonomy:{platform}";

            if (_memoryCache.TryGetValue(cacheKey, out ProductFeedPlatformTaxonomy? cached))
            {
                // A null cache entry falls back to an empty taxonomy, but that fallback is not
                // stored.
                return cached ?? CreateEmptyTaxonomy(platform);
            }

            // The loader is consulted only when the repository has nothing or its copy is stale. A
            // stale copy is overwritten by the load result, so if the load returns null, an empty
            // taxonomy is used instead of the old one.
            var taxonomy = await _taxonomyRepository.GetLatestTaxonomyAsync(platform);

            if (taxonomy == null || IsTaxonomyStale(taxonomy))
            {
                _logger.LogInformation("Refreshing taxonomy for {Platform}", platform);
                taxonomy = await _taxonomyLoader.LoadTaxonomyAsync(platform);

                if (taxonomy != null)
                {
                    await _taxonomyRepository.SaveTaxonomyAsync(taxonomy);
                }
            }
            
            if (taxonomy == null)
            {
                taxonomy = CreateEmptyTaxonomy(platform);
            }

            // An empty taxonomy is cached too, for six hours, unless RefreshTaxonomyCacheAsync
            // replaces it. Because CreateEmptyTaxonomy stamps the current time, it is not treated
            // as stale. The catch path below does not cache, so the next call tries again.
            _memoryCache.Set(cacheKey, taxonomy, TaxonomyCacheExpiry);
            
            _logger.LogDebug("Loaded taxonomy for {Platform} with {Count} categories", 
                platform, taxonomy.Categories.Count);

            return taxonomy;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting taxonomy for {Platform}", platform);
            return CreateEmptyTaxonomy(platform);
        }
    }

    /// <summary>
    /// Forces refresh of taxonomy data from source files
    /// </summary>
    public async Task<bool> RefreshTaxonomyCacheAsync(ProductFeedType platform)
    {
        try
        {
            _logger.LogInformation("Force refreshing taxonomy cache for {Platform}", platform);

            // Clear existing cache
            var cacheKey = $"platform_taxonomy:{platform}";
            // The entry is removed before loading, so a failed load leaves no cached taxonomy, and
            // the next GetTaxonomyAsync call reads the repository again.
            _memoryCache.Remove(cacheKey);
            ClearPlatformCaches(platform);

            // Reload taxonomy
            var taxonomy = await _taxonomyLoader.LoadTaxonomyAsync(platform);
            if (taxonomy != null)
            {
                await _taxonomyRepository.SaveTaxonomyAsync(taxonomy);
                _memoryCache.Set(cacheKey, taxonomy, TaxonomyCacheExpiry);
                
                _logger.LogInformation("Successfully refreshed taxonomy for {Platform} with {Count} categories",
                    platform, taxonomy.Categories.Count);
                return true;
            }

            _logger.LogWarning("Failed to refresh taxonomy for {Platform}", platform);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing taxonomy cache for {Platform}", platform);
            return false;
        }
    }

    /// <summary>
    /// Gets taxonomy cache status and information
    /// </summary>
    public async Task<TaxonomyCacheStatus> GetCacheStatusAsync(ProductFeedType platform)
    {
        try
        {
            var cacheKey = $"platform_taxonomy:{platform}";
            // Checks only whether the in-memory entry exists. Every other status field is read
            // from the repository, not from the cache.
            var isCached = _memoryCache.TryGetValue(cacheKey, out _);
            
            var taxonomy = await _taxonomyRepository.GetLatestTaxonomyAsync(platform);
            
            // RootCategories counts only level-1 categories, whereas GetRootCategoriesAsync also
            // counts parentless ones. CacheAge is measured from the repository copy's
            // LastUpdatedUtc and is zero when there is no copy.
            return new TaxonomyCacheStatus
            {
                Platform = platform,
                IsCacheLoaded = isCached,
                LastUpdatedUtc = taxonomy?.LastUpdatedUtc,
                TotalCategories = taxonomy?.Categories?.Count ?? 0,
                RootCategories = taxonomy?.Categories?.Count(c => c.Level == 1) ?? 0,
                LeafCategories = taxonomy?.Categories?.Count(c => c.IsLeafCategory) ?? 0,
                CacheAge = taxonomy?.LastUpdatedUtc != null 
                    ? DateTime.UtcNow - taxonomy.LastUpdatedUtc 
                    : TimeSpan.Zero,
                TaxonomyVersion = taxonomy?.TaxonomyVersion ?? "Unknown",
                IsStale = taxonomy != null && IsTaxonomyStale(taxonomy)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting cache status for {Platform}", platform);
            // On error only Platform and LastError are set; all other fields keep their defaults.
            return new TaxonomyCacheStatus
            {
                Platform = platform,
                LastError = ex.Message
            };
        }
    }

    #region Private Methods

    private static ProductFeedPlatformTaxonomy CreateEmptyTaxonomy(ProductFeedType platform)
    {
        // LastUpdatedUtc is set to now, so IsTaxonomyStale returns false for this object, and the
        // "Empty" version marks it in status reports.
        return new ProductFeedPlatformTaxonomy
        {
            Platform = platform,
            Categories = new List<ProductFeedPlatformCategory>(),
            LastUpdatedUtc = DateTime.UtcNow,
            TaxonomyVersion = "Empty"
        };
    }

    private static bool IsTaxonomyStale(ProductFeedPlatformTaxonomy taxonomy)
    {
        const int MaxAgeHours = 24;
        // Strictly greater than: at 23h59m old a taxonomy is fresh, and at 24h01m it is stale.
        return DateTime.UtcNow - taxonomy.LastUpdatedUtc > TimeSpan.FromHours(MaxAgeHours);
    }

    private void ClearPlatformCaches(ProductFeedType platform)
    {
        _logger.LogDebug("Clearing related caches for {Platform}", platform);
    }

    /// <summary>
    /// Lower scores rank first because the caller sorts ascending. Both sides are lowercased with
    /// the invariant culture before comparing. The query "shoes" scores 1 against "Shoes", 2
    /// against "Shoes &amp; Boots", 3 against "Kids Shoes", and 4 when only the path contains it.
    /// </summary>
    private static int CalculateSearchScore(ProductFeedPlatformCategory category, string query)
    {
        var name = category.CategoryName.ToLowerInvariant();
        var path = category.CategoryPath.ToLowerInvariant();

        // Exact name match gets highest score
        if (name == query) return 1;
        
        // Starts with gets second highest
        if (name.StartsWith(query)) return 2;
        
        // Contains in name gets third
        if (name.Contains(query)) return 3;
        
        // Contains in path gets fourth
        if (path.Contains(query)) return 4;
        
        // Rest get lower scores based on depth
        return 10 + category.Level;
    }

    #endregion
}
