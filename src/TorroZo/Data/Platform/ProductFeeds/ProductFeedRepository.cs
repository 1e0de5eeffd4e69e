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
    public Task<ProductFeed?> GetByIdAsync(DbObjectId id) => Db.GetQuery<ProductFeed>().Where(f => f.Id == id).FetchAsync();
}
