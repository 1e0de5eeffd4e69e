using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Data.Platform.Biz.Sales;

/// <summary>Sales channels.</summary>
public interface ISalesChannelRepository
{
    Task<SalesChannel> CreateSalesChannelAsync(SalesChannel channel);
    Task<SalesChannel?> GetSalesChannelAsync(DbObjectId id);
    /// <summary>Replaces the stored channel; null when there is none.</summary>
    Task<SalesChannel?> UpdateSalesChannelAsync(SalesChannel channel);
    /// <summary>One page of the merchant's channels the query matches, in the order they were stored.</summary>
    Task<List<SalesChannel>> GetSalesChannelsAsync(SalesChannelQuery query);
}

public class SalesChannelRepository(PlatformDb db) : PlatformRepository<SalesChannel>(db), ISalesChannelRepository
{
    public Task<SalesChannel> CreateSalesChannelAsync(SalesChannel channel) => CreateAsync(channel);

    public Task<SalesChannel?> GetSalesChannelAsync(DbObjectId id) => GetByIdAsync(id.ToString());

    public async Task<SalesChannel?> UpdateSalesChannelAsync(SalesChannel channel) => await UpdateAsync(channel) ? channel : null;

    public Task<List<SalesChannel>> GetSalesChannelsAsync(SalesChannelQuery query)
        => PageAsync(query.PageIndex + 1, query.PageSize,
            c => c.OwnerMerchantId == query.MerchantId && (query.Type == null || c.ChannelType == query.Type)
                 && (query.IsActive == null || c.IsActive == query.IsActive));
}
