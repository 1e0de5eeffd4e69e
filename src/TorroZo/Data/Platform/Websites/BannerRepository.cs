/*
 * Banners are read and changed here, with most lookups and writes scoped to the owning merchant.
 * Active lists filter by placement, both active flags and an inclusive date window, and paged
 * lists also return a total. Impressions and clicks are counted by loading the banner,
 * incrementing in memory and writing it back, and the analytics derive a click-through rate from
 * those counters.
 */
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Websites;

namespace TorroZo.Data.Platform.Websites;

/// <summary>
/// Banners, always looked up within their merchant; lists are in sort order.
/// </summary>
public class BannerRepository(PlatformDb db) : PlatformRepository<Banner>(db)
{
    /// <summary>The merchant's active banners at the placement whose date window includes now.</summary>
    public Task<List<Banner>> GetActiveBannersAsync(DbObjectId merchantId, string placement, int limit)
    {
        // Both IsActive and an Active status are required. StartDate and EndDate are both
        // inclusive, and a null bound is open.
        var now = DateTime.UtcNow;
        return Db.GetQuery<Banner>()
            .Where(b => b.OwnerMerchantId == merchantId && b.Placement == placement && b.IsActive
                        && b.Status == EntityStatus.Active
                        && (b.StartDate == null || b.StartDate <= now) && (b.EndDate == null || b.EndDate >= now))
            .OrderBy(b => b.SortOrder).Take(limit).ToListAsync();
    }

    /// <summary>One page (from 1) of the merchant's banners, and how many match in all.</summary>
    public async Task<(List<Banner>, int)> GetBannersByMerchantAsync(DbObjectId merchantId, string? placement,
        bool? isActive, int page, int limit)
    {
        // Unlike the active list, this ignores Status and the date window and filters only on
        // placement and IsActive when they are given.
        var query = Db.GetQuery<Banner>()
            .Where(b => b.OwnerMerchantId == merchantId && (placement == null || b.Placement == placement)
                        && (isActive == null || b.IsActive == isActive))
            .OrderBy(b => b.SortOrder);
        // Counting happens before paging, so the total covers every match. Page 1 skips nothing;
        // page 3 with limit 10 skips 20.
        var total = (int)await query.CountAsync();
        return (await query.Skip((page - 1) * limit).Take(limit).ToListAsync(), total);
    }

    public Task<Banner?> GetBannerByIdAsync(DbObjectId bannerId, DbObjectId merchantId)
        => Db.GetQuery<Banner>().Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId).FetchAsync();

    public Task<Banner> CreateBannerAsync(Banner banner) => CreateAsync(banner);

    public async Task<Banner> UpdateBannerAsync(Banner banner)
    {
        await UpdateAsync(banner);
        return banner;
    }

    /// <summary>
    /// This is true only when a banner with both that id and that merchant was deleted.
    /// </summary>
    public async Task<bool> DeleteBannerAsync(DbObjectId bannerId, DbObjectId merchantId)
        => (await Db.GetQuery<Banner>().Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId).DeleteAsync())
            .DeletedCount > 0;

    /// <summary>
    /// No merchant check is made here, unlike the other writes.
    /// </summary>
    public Task<bool> TrackImpressionAsync(DbObjectId bannerId) => CountAsync(bannerId, b => b.Impressions++);

    public Task<bool> TrackClickAsync(DbObjectId bannerId) => CountAsync(bannerId, b => b.Clicks++);

    public async Task<BannerAnalytics> GetBannerAnalyticsAsync(DbObjectId bannerId, DbObjectId merchantId)
    {
        // A missing banner and a banner owned by another merchant both raise the same exception.
        var banner = await GetBannerByIdAsync(bannerId, merchantId)
                     ?? throw new UnauthorizedAccessException("Banner not found or access denied");
        // The click-through rate is clicks over impressions, or 0 when there are no impressions; 5
        // clicks in 200 impressions gives 0.025.
        return new BannerAnalytics
        {
            BannerId = banner.Id,
            Impressions = banner.Impressions,
            Clicks = banner.Clicks,
            ClickThroughRate = banner.Impressions == 0 ? 0 : (double)banner.Clicks / banner.Impressions
        };
    }

    /// <summary>
    /// Only SortOrder and UpdatedOnUtc are set in place; the result is true when the update reports
    /// more than zero affected banners.
    /// </summary>
    public async Task<bool> UpdateSortOrderAsync(DbObjectId bannerId, DbObjectId merchantId, int sortOrder)
        => await Db.GetQuery<Banner>().Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId)
            .UpdateAsync(u => u.Set(b => b.SortOrder, sortOrder).Set(b => b.UpdatedOnUtc, DateTime.UtcNow)) > 0;

    /// <summary>
    /// Only IsActive and UpdatedOnUtc change; Status is left as it is, so GetActiveBannersAsync
    /// still requires an Active status too.
    /// </summary>
    public async Task<bool> ToggleActiveStatusAsync(DbObjectId bannerId, DbObjectId merchantId, bool isActive)
        => await Db.GetQuery<Banner>().Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId)
            .UpdateAsync(u => u.Set(b => b.IsActive, isActive).Set(b => b.UpdatedOnUtc, DateTime.UtcNow)) > 0;

    /// <summary>
    /// The banner is loaded by id alone, the increment is applied in memory, and the whole banner
    /// is written back. The result is false when no banner has the id, otherwise the base update's
    /// result.
    /// </summary>
    private async Task<bool> CountAsync(DbObjectId bannerId, Action<Banner> count)
    {
        var banner = await Db.GetQuery<Banner>().Where(b => b.Id == bannerId).FetchAsync();
        if (banner == null)
            return false;
        count(banner);
        return await UpdateAsync(banner);
    }
}
