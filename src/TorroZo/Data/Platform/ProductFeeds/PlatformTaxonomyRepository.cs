/*
 * Every taxonomy save is stored as a new record, and reads return the one with the newest
 * LastUpdatedUtc for the platform.
 */
using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>The loaded taxonomies of each channel; every save is kept, the newest is the latest.</summary>
public interface IPlatformTaxonomyRepository
{
    Task<ProductFeedPlatformTaxonomy?> GetLatestTaxonomyAsync(ProductFeedType platform);

    Task SaveTaxonomyAsync(ProductFeedPlatformTaxonomy taxonomy);
}

public class PlatformTaxonomyRepository(PlatformDb db)
    : PlatformRepository<ProductFeedPlatformTaxonomy>(db), IPlatformTaxonomyRepository
{
    public Task<ProductFeedPlatformTaxonomy?> GetLatestTaxonomyAsync(ProductFeedType platform)
        => Db.GetQuery<ProductFeedPlatformTaxonomy>().Where(t => t.Platform == platform)
            .OrderByDescending(t => t.LastUpdatedUtc).FetchAsync();

    /// <summary>
    /// A fresh id is assigned before creating, so saving the same object twice inserts two records.
    /// This method leaves LastUpdatedUtc as given, and that value decides which save
    /// GetLatestTaxonomyAsync returns.
    /// </summary>
    public async Task SaveTaxonomyAsync(ProductFeedPlatformTaxonomy taxonomy)
    {
        taxonomy.Id = DbObjectId.NewId();
        await CreateAsync(taxonomy);
    }
}
