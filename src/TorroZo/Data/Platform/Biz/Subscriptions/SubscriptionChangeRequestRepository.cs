using TorroZo.Common.Platform.Biz.Subscriptions;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

/// <summary>Tier change requests of subscriptions.</summary>
public class SubscriptionChangeRequestRepository(PlatformDb db) : PlatformRepository<SubscriptionChangeRequest>(db)
{
    public Task<SubscriptionChangeRequest?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<SubscriptionChangeRequest>().Where(r => r.Id == id && r.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>Replaces the stored request; null when there is none.</summary>
    public new async Task<SubscriptionChangeRequest?> UpdateAsync(SubscriptionChangeRequest request)
        => await base.UpdateAsync(request) ? request : null;

    /// <summary>Pending requests whose effective date has come by <paramref name="asOfUtc"/> (immediate ones have none).</summary>
    public Task<List<SubscriptionChangeRequest>> GetPendingChangeRequestsDueAsync(DateTime asOfUtc)
        => Db.GetQuery<SubscriptionChangeRequest>().Where(r => r.Status == SubscriptionChangeStatus.Pending
            && (r.ScheduledEffectiveDateUtc == null || r.ScheduledEffectiveDateUtc <= asOfUtc)).ToListAsync();

    /// <summary>Pending requests whose effective date has come.</summary>
    public Task<List<SubscriptionChangeRequest>> GetPendingChangesAsync() => GetPendingChangeRequestsDueAsync(DateTime.UtcNow);
}
