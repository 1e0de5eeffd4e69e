using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>Campaign analytics, always read within their merchant.</summary>
public class CampaignAnalyticsRepository(PlatformDb db) : PlatformRepository<CampaignAnalytics>(db)
{
    /// <summary>The campaign's latest analytics (by period end).</summary>
    public async Task<CampaignAnalytics?> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId)
        => (await GetByCampaignIdsAsync([campaignId], merchantId)).FirstOrDefault();

    /// <summary>The analytics of the given campaigns, latest period first.</summary>
    public Task<List<CampaignAnalytics>> GetByCampaignIdsAsync(List<DbObjectId> campaignIds, DbObjectId merchantId)
        => Db.GetQuery<CampaignAnalytics>()
            .Where(a => a.OwnerMerchantId == merchantId && campaignIds.Contains(a.CampaignId))
            .OrderByDescending(a => a.PeriodEndUtc).ToListAsync();

    /// <summary>The merchant's analytics whose period overlaps the given one (open ends take everything).</summary>
    public Task<List<CampaignAnalytics>> GetByMerchantAsync(DbObjectId merchantId, DateTime? startDate, DateTime? endDate)
        => Db.GetQuery<CampaignAnalytics>()
            .Where(a => a.OwnerMerchantId == merchantId && (startDate == null || a.PeriodEndUtc >= startDate)
                        && (endDate == null || a.PeriodStartUtc <= endDate))
            .ToListAsync();
}
