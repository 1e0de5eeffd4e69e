using TorroZo.Common.Platform.Biz.Subscriptions;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

/// <summary>Subscriptions, read within their merchant.</summary>
public class SubscriptionRepository(PlatformDb db) : PlatformRepository<Subscription>(db)
{
    public Task<Subscription?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.Subscriptions.Where(s => s.Id == id && s.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>Replaces the stored subscription; null when there is none.</summary>
    public new async Task<Subscription?> UpdateAsync(Subscription subscription)
        => await base.UpdateAsync(subscription) ? subscription : null;

    /// <summary>Active subscriptions whose next billing date has come by <paramref name="asOfUtc"/>.</summary>
    public Task<List<Subscription>> GetSubscriptionsDueForBillingAsync(DateTime asOfUtc)
        => Db.Subscriptions.Where(s => s.Status == SubscriptionStatus.Active && s.NextBillingDateUtc <= asOfUtc).ToListAsync();

    public Task<List<Subscription>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
        => Db.Subscriptions.Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId).ToListAsync();

    public async Task<SubscriptionStatistics> GetStatisticsAsync(DbObjectId merchantId)
    {
        var subscriptions = await Db.Subscriptions.Where(s => s.OwnerMerchantId == merchantId).ToListAsync();
        return new SubscriptionStatistics
        {
            TotalCount = subscriptions.Count,
            CountByStatus = subscriptions.GroupBy(s => s.Status).ToDictionary(g => g.Key, g => g.Count())
        };
    }

    public Task<List<Subscription>> GetByStatusAsync(SubscriptionStatus status, int limit)
        => Db.Subscriptions.Where(s => s.Status == status).Take(limit).ToListAsync();

    /// <summary>One page (from 1) of the merchant's subscriptions the filters match, and how many match in all.</summary>
    public async Task<(List<Subscription>, long)> QuerySubscriptionsAsync(DbObjectId merchantId, DbObjectId? customerId,
        DbObjectId? productId, SubscriptionStatus? status, int page, int pageSize)
    {
        var query = Db.Subscriptions.Where(s => s.OwnerMerchantId == merchantId
                                                && (customerId == null || s.CustomerId == customerId)
                                                && (productId == null || s.ProductId == productId)
                                                && (status == null || s.Status == status));
        var total = await query.CountAsync();
        return (await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(), total);
    }

    /// <summary>Subscriptions in trial whose trial ends within <paramref name="withinDays"/> days from now (or has ended).</summary>
    public async Task<IEnumerable<Subscription>> GetExpiringTrialsAsync(int withinDays)
    {
        var until = DateTime.UtcNow.AddDays(withinDays);
        return await Db.Subscriptions.Where(s => s.Status == SubscriptionStatus.Trial && s.TrialEndUtc <= until).ToListAsync();
    }
}
