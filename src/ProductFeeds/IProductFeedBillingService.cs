using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds;

/// <summary>Counts a product feed's usage and works out what its channel costs per month.</summary>
public interface IProductFeedBillingService
{
    Task TrackUsageAsync(DbObjectId channelId, ProductFeedUsageAction action, DbObjectId productId);

    Task<ProductFeedCurrentBillingPeriod> GetCurrentBillingPeriodAsync(DbObjectId channelId);

    Task<List<ProductFeedCurrentBillingPeriod>> GetBillingHistoryAsync(DbObjectId channelId, DateTime? fromDate = null,
        DateTime? toDate = null);

    Task<ProductFeedUsageTracking> GetUsageTrackingAsync(DbObjectId channelId, DateTime date);

    Task CalculateBillingAsync(DbObjectId channelId, DateTime periodEnd);
}
