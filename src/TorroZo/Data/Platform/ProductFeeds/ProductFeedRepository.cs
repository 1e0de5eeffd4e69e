/*
 * Product feeds are looked up by id and updated; both members come from the platform repository
 * base, and the class adds none of its own.
 */
using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>Product feeds (one per merchant channel).</summary>
public interface IProductFeedRepository
{
    Task<ProductFeed?> GetByIdAsync(DbObjectId id);

    Task<bool> UpdateAsync(ProductFeed feed);
}

public class ProductFeedRepository(PlatformDb db) : PlatformRepository<ProductFeed>(db), IProductFeedRepository
{
}
