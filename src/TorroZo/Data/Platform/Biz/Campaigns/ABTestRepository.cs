using TorroZo.Common.Platform.Biz.Campaigns;

namespace TorroZo.Data.Platform.Biz.Campaigns;

/// <summary>A/B tests, found by their campaign within its merchant.</summary>
public class ABTestRepository(PlatformDb db) : PlatformRepository<ABTest>(db)
{
    public Task<ABTest?> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId)
        => Db.GetQuery<ABTest>().Where(t => t.CampaignId == campaignId && t.OwnerMerchantId == merchantId).FetchAsync();

    public async Task<ABTest?> CreateAsync(ABTest abTest, DbObjectId userId)
    {
        abTest.CreatedBy = userId;
        abTest.UpdatedOnUtc = DateTime.UtcNow;
        return await CreateAsync(abTest);
    }

    /// <summary>Replaces the stored test; null when there is none.</summary>
    public new async Task<ABTest?> UpdateAsync(ABTest abTest)
    {
        abTest.UpdatedOnUtc = DateTime.UtcNow;
        return await base.UpdateAsync(abTest) ? abTest : null;
    }
}
