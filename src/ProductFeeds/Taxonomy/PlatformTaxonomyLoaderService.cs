/*
 * Sends a taxonomy load request to the loader for the requested product feed platform, and defines
 * a status record describing a platform's cached taxonomy. The service receives one loader each
 * for Google Shopping, Amazon Sponsored and Facebook Meta, and picks one per call by switching on
 * the platform value. Every failure path yields null: a platform with no matching arm returns
 * null, and any exception raised while loading is logged and swallowed.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Services.Platform.ProductFeeds.Roots;

namespace TorroZo.Services.Platform.ProductFeeds.Taxonomy;

public class TaxonomyCacheStatus 
{
    public ProductFeedType Platform { get; set; }
    public bool IsCacheLoaded { get; set; }
    public DateTime? LastUpdatedUtc { get; set; }
    public DateTime? LastRefreshAttemptUtc { get; set; }
    public int TotalCategories { get; set; }
    public int RootCategories { get; set; }
    public int LeafCategories { get; set; }
    public string TaxonomyVersion { get; set; } = string.Empty;
    public TimeSpan CacheAge { get; set; }
    public bool IsStale { get; set; }
    public string? LastError { get; set; }
}

public class PlatformTaxonomyLoaderService : IPlatformTaxonomyLoaderService
{
    private readonly ILogger<PlatformTaxonomyLoaderService> _logger;
    private readonly System.Net.Http.HttpClient _httpClient;
    private readonly IGoogleShoppingTaxonomyLoader _googleLoader;
    private readonly IAmazonTaxonomyLoader _amazonLoader;
    private readonly IFacebookTaxonomyLoader _facebookLoader;

    public PlatformTaxonomyLoaderService(
        ILogger<PlatformTaxonomyLoaderService> logger,
        System.Net.Http.HttpClient httpClient,
        IGoogleShoppingTaxonomyLoader googleLoader,
        IAmazonTaxonomyLoader amazonLoader,
        IFacebookTaxonomyLoader facebookLoader)
    {
        _logger = logger;
        _httpClient = httpClient;
        _googleLoader = googleLoader;
        _amazonLoader = amazonLoader;
        _facebookLoader = facebookLoader;
    }

    public async Task<ProductFeedPlatformTaxonomy?> LoadTaxonomyAsync(ProductFeedType platform)
    {
        try
        {
            _logger.LogInformation("Loading taxonomy for platform: {Platform}", platform);

            // Only the matched arm is evaluated, so one loader is awaited per call;
            // AmazonSponsored, for example, awaits only the Amazon loader.
            return platform switch
            {
                ProductFeedType.GoogleShopping => await _googleLoader.LoadTaxonomyAsync(),
                ProductFeedType.AmazonSponsored => await _amazonLoader.LoadTaxonomyAsync(),
                ProductFeedType.FacebookMeta => await _facebookLoader.LoadTaxonomyAsync(),
                _ => null
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading taxonomy for platform: {Platform}", platform);
            // Callers get the same null for a failed load as for an unsupported platform; only the
            // logged error tells the two cases apart.
            return null;
        }
    }
}
