/*
 * Reads billing records of subscriptions. The period lookup matches the subscription id and the
 * exact start and end times without any merchant check, while the lookups by subscription and by
 * id also limit the owner merchant.
 */
using TorroZo.Common.Platform.Biz.Subscriptions;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

/// <summary>Billing records of subscription periods; an empty merchant id reads those of any merchant.</summary>
public class SubscriptionBillingRecordRepository(PlatformDb db) : PlatformRepository<SubscriptionBillingRecord>(db)
{
    /// <summary>
    /// Both bounds must equal the stored ones exactly, so a period that overlaps but is not
    /// identical finds nothing.
    /// </summary>
    public Task<SubscriptionBillingRecord?> GetBySubscriptionAndPeriodAsync(DbObjectId subscriptionId, DateTime periodStartUtc, DateTime periodEndUtc)
        => Db.GetQuery<SubscriptionBillingRecord>().Where(r => r.SubscriptionId == subscriptionId
            && r.PeriodStartUtc == periodStartUtc && r.PeriodEndUtc == periodEndUtc).FetchAsync();

    public Task<List<SubscriptionBillingRecord>> GetBySubscriptionIdAsync(DbObjectId subscriptionId, DbObjectId merchantId)
        => Db.GetQuery<SubscriptionBillingRecord>().Where(r => r.SubscriptionId == subscriptionId
            && (merchantId == DbObjectId.Empty || r.OwnerMerchantId == merchantId)).ToListAsync();

    public Task<SubscriptionBillingRecord?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<SubscriptionBillingRecord>().Where(r => r.Id == id
            && (merchantId == DbObjectId.Empty || r.OwnerMerchantId == merchantId)).FetchAsync();
}
