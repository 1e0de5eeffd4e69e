/*
 * Keeps merchants' marketing automations. GetPagedAsync and GetCountAsync share one private
 * filter, so a page and its total always apply the same merchant, status, type and tag conditions,
 * although they run as two separate queries. Creates and updates stamp UpdatedOnUtc, and
 * UpdateAsync hides the base method so that it returns the automation or null.
 */
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>Marketing automations, always within their merchant; lists are highest priority first.</summary>
public class MarketingAutomationRepository(PlatformDb db) : PlatformRepository<MarketingAutomation>(db)
{
    public async Task<MarketingAutomation?> CreateAsync(MarketingAutomation automation, DbObjectId userId)
    {
        // Only CreatedBy comes from the user; any other user fields stay as passed in.
        automation.CreatedBy = userId;
        automation.UpdatedOnUtc = DateTime.UtcNow;
        return await CreateAsync(automation);
    }

    /// <summary>
    /// Pages start at 1. For example, page 1 with pageSize 25 takes the 25 highest-priority
    /// matches.
    /// </summary>
    public Task<List<MarketingAutomation>> GetPagedAsync(DbObjectId merchantId, int page, int pageSize,
        AutomationStatus? status, AutomationType? automationType, string[]? tags)
        => Filter(merchantId, status, automationType, tags)
            .OrderByDescending(a => a.Priority).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

    /// <summary>
    /// Call this with the same arguments as GetPagedAsync to get the total for that page's filter.
    /// </summary>
    public Task<long> GetCountAsync(DbObjectId merchantId, AutomationStatus? status, AutomationType? automationType, string[]? tags)
        => Filter(merchantId, status, automationType, tags).CountAsync();

    public Task<MarketingAutomation?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<MarketingAutomation>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>Replaces the stored automation; null when there is none.</summary>
    public new async Task<MarketingAutomation?> UpdateAsync(MarketingAutomation automation)
    {
        automation.UpdatedOnUtc = DateTime.UtcNow;
        // A false result from the base call, meaning no stored automation has this id, becomes
        // null.
        return await base.UpdateAsync(automation) ? automation : null;
    }

    /// <summary>
    /// Returns true only when an automation of this merchant was removed.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
        => (await Db.GetQuery<MarketingAutomation>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId).DeleteAsync())
            .DeletedCount > 0;

    /// <summary>The merchant's automations of the status and type that carry any of the tags.</summary>
    private MongoDbQuery<MarketingAutomation> Filter(DbObjectId merchantId, AutomationStatus? status,
        AutomationType? automationType, string[]? tags)
        => Db.GetQuery<MarketingAutomation>()
            .Where(a => a.OwnerMerchantId == merchantId && (status == null || a.Status == status)
                        && (automationType == null || a.AutomationType == automationType)
                        && (tags == null || tags.Length == 0 || tags.Any(a.Tags.Contains)));
}
