using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Common.Security;

namespace TorroZo.Services.Platform.OmniChannel;

/// <summary>Merchants' sales channels, kept to the caller's merchant when the caller is scoped to one.</summary>
public interface ISalesChannelService
{
    Task<SalesChannel> CreateChannelAsync(object createDto, RequestContext? requestContext = null);
    Task<SalesChannel> UpdateChannelAsync(DbObjectId channelId, UpdateEnhancedSalesChannelDto updateDto, RequestContext requestContext);
    Task<SalesChannel> UpdateChannelAsync(DbObjectId id, object updateDto, RequestContext? requestContext = null);
    Task DeleteChannelAsync(DbObjectId channelId, RequestContext? requestContext = null);
    Task<SalesChannel?> GetChannelByIdAsync(DbObjectId channelId, RequestContext requestContext);
    Task<SalesChannelCollection> GetByMerchantAsync(DbObjectId merchantId, RequestContext requestContext);
    Task<SalesChannelCollection> GetTopPerformingChannelsAsync(DbObjectId? merchantId, int count, RequestContext requestContext);
    Task<decimal> GetTotalRevenueAsync(DbObjectId? merchantId, DateTime? fromDate, DateTime? toDate, RequestContext requestContext);
    Task<Dictionary<SalesChannelType, decimal>> GetRevenueByChannelTypeAsync(DbObjectId? merchantId, DateTime? fromDate,
        DateTime? toDate, RequestContext requestContext);
    Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> channelIds, bool isActive, RequestContext requestContext);
    Task<SalesChannelCollection> GetChannelsAsync(DbObjectId? ownerMerchantId = null, SalesChannelType? channelType = null,
        ProductFeedType? marketplacePlatform = null, bool? isActive = null, bool? orderSyncEnabled = null,
        bool? inventorySyncEnabled = null, decimal? minRevenue = null, int? minOrders = null, int page = 1, int pageSize = 50,
        string? sortBy = null, string? sortDirection = null, RequestContext? requestContext = null);
    Task<Dictionary<SalesChannelType, List<SalesChannel>>> GetChannelsGroupedByTypeAsync(DbObjectId? ownerMerchantId = null,
        RequestContext? requestContext = null);
    Task<object> SynchronizeChannelAsync(DbObjectId id, RequestContext? requestContext = null);
}
