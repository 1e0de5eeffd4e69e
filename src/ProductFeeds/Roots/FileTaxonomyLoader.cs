using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Roots;

/// <summary>Loads the Google Shopping product taxonomy.</summary>
public interface IGoogleShoppingTaxonomyLoader
{
    Task<ProductFeedPlatformTaxonomy?> LoadTaxonomyAsync();
}

/// <summary>Loads the Amazon browse-node taxonomy.</summary>
public interface IAmazonTaxonomyLoader
{
    Task<ProductFeedPlatformTaxonomy?> LoadTaxonomyAsync();
}

/// <summary>Loads the Facebook (Meta) product category taxonomy.</summary>
public interface IFacebookTaxonomyLoader
{
    Task<ProductFeedPlatformTaxonomy?> LoadTaxonomyAsync();
}

/// <summary>
/// Reads a channel's taxonomy from its data file shipped in ProductFeeds/Taxonomy/Data: a
/// "# Version: v" line, then one category a line as "id - Root &gt; Child &gt; Name". A category's
/// parent is the one whose path is its own less the last name.
/// </summary>
public abstract class FileTaxonomyLoader(ProductFeedType platform, string fileName)
{
    private const string VersionPrefix = "# Version:";
    private const string PathSeparator = " > ";

    public async Task<ProductFeedPlatformTaxonomy?> LoadTaxonomyAsync()
    {
        var lines = await File.ReadAllLinesAsync(
            Path.Combine(AppContext.BaseDirectory, "ProductFeeds", "Taxonomy", "Data", fileName));
        var categories = lines.Where(l => l.Length > 0 && !l.StartsWith('#'))
            .Select(l => l.Split(" - ", 2, StringSplitOptions.TrimEntries))
            .Select(parts => new ProductFeedPlatformCategory
            {
                CategoryId = parts[0],
                CategoryPath = parts[1],
                CategoryName = parts[1].Split(PathSeparator)[^1],
                Level = parts[1].Split(PathSeparator).Length
            }).ToList();
        var idsByPath = categories.ToDictionary(c => c.CategoryPath, c => c.CategoryId);
        foreach (var category in categories.Where(c => c.Level > 1))
            category.ParentCategoryId = idsByPath[category.CategoryPath[..category.CategoryPath.LastIndexOf(PathSeparator)]];
        foreach (var category in categories)
            category.IsLeafCategory = categories.All(c => c.ParentCategoryId != category.CategoryId);

        return new ProductFeedPlatformTaxonomy
        {
            Platform = platform,
            Categories = categories,
            LastUpdatedUtc = DateTime.UtcNow,
            TaxonomyVersion = lines.FirstOrDefault(l => l.StartsWith(VersionPrefix))?[VersionPrefix.Length..].Trim()
                              ?? string.Empty
        };
    }
}

public class GoogleShoppingTaxonomyLoader()
    : FileTaxonomyLoader(ProductFeedType.GoogleShopping, "google-shopping.txt"), IGoogleShoppingTaxonomyLoader, ISingletonService;

public class AmazonTaxonomyLoader()
    : FileTaxonomyLoader(ProductFeedType.AmazonSponsored, "amazon.txt"), IAmazonTaxonomyLoader, ISingletonService;

public class FacebookTaxonomyLoader()
    : FileTaxonomyLoader(ProductFeedType.FacebookMeta, "facebook.txt"), IFacebookTaxonomyLoader, ISingletonService;
