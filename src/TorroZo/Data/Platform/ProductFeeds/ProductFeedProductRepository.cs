/*
 * A channel's feed products are listed here, either all of them or only those whose status is not
 * Removed.
 */
using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>The products on a product feed's channel.</summary>
public interface IProductFeedProductRepository
{
    /// <summary>The channel's products that are not removed from it.</summary>
    Task<IEnumerable<ProductFeedProduct>> GetActiveProductsByChannelAsync(DbObjectId channelId);

    Task<List<ProductFeedProduct>> GetByChannelAsync(DbObjectId channelId);
}

public class ProductFeedProductRepository(PlatformDb db)
    : PlatformRepository<ProductFeedProduct>(db), IProductFeedProductRepository
{
    /// <summary>
    /// Any status other than Removed counts as active here. The query is materialized into a list
    /// before it is returned as an IEnumerable.
    /// </summary>
    public async Task<IEnumerable<ProductFeedProduct>> GetActiveProductsByChannelAsync(DbObjectId channelId)
        => await Db.GetQuery<ProductFeedProduct>()
            .Where(p => p.ChannelId == channelId && p.Status != ProductFeedProductStatus.Removed).ToListAsync();

    /// <summary>
    /// Removed products are included as well, unlike GetActiveProductsByChannelAsync.
    /// </summary>
    public Task<List<ProductFeedProduct>> GetByChannelAsync(DbObjectId channelId)
        => Db.GetQuery<ProductFeedProduct>().Where(p => p.ChannelId == channelId).ToListAsync();
}
