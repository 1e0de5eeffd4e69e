/*
 * Keeps merchants' promotions and the PromotionUsage rows recorded against them. Promotion reads
 * and deletes filter on the owning merchant, while per-customer usage counts filter only on
 * promotion and customer. RecordUsageAsync stores a usage and then raises CurrentUses on the
 * promotion it finds, and GetPromotionAnalyticsAsync totals usage rows in memory. Code lookups
 * ignore case, so IsCodeUniqueAsync treats "SAVE10" and "save10" as one code.
 */
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Data.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Campaigns;

/// <summary>Promotions and their recorded usages, always within their merchant; codes ignore case.</summary>
public class PromotionRepository(PlatformDb db) : PlatformRepository<Promotion>(db)
{
    /// <summary>Up to <paramref name="limit"/> of the merchant's active promotions whose dates include now, ending soonest first.</summary>
    public Task<List<Promotion>> GetActivePromotionsAsync(DbObjectId merchantId, int limit)
    {
        // The clock is read once, so both date bounds use the same instant. A promotion whose
        // start and end equal now still counts.
        var now = DateTime.UtcNow;
        return Db.GetQuery<Promotion>()
            .Where(p => p.OwnerMerchantId == merchantId && p.IsActive && p.StartDate <= now && p.EndDate >= now)
            .OrderBy(p => p.EndDate).Take(limit).ToListAsync();
    }

    /// <summary>One page (from 1) of the merchant's promotions, newest first, and how many match in all.</summary>
    public async Task<(List<Promotion> Items, int TotalCount)> GetPromotionsByMerchantAsync(DbObjectId merchantId,
        bool? isActive, string? category, int page, int limit)
    {
        // A null isActive or category leaves that filter off.
        var query = Db.GetQuery<Promotion>()
            .Where(p => p.OwnerMerchantId == merchantId && (isActive == null || p.IsActive == isActive)
                        && (category == null || p.Category == category));
        // The count runs before paging, so it covers every match and not just this page.
        var total = (int)await query.CountAsync();
        // Pages start at 1. For example, page 3 with limit 20 skips 40 and takes the next 20.
        return (await query.OrderByDescending(p => p.CreatedAt).Skip((page - 1) * limit).Take(limit).ToListAsync(), total);
    }

    public Task<Promotion?> GetPromotionByCodeAsync(string code, DbObjectId merchantId)
        => Db.GetQuery<Promotion>()
            .Where(p => p.OwnerMerchantId == merchantId && string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
            .FetchAsync();

    public Task<Promotion?> GetPromotionByIdAsync(DbObjectId promotionId, DbObjectId merchantId)
        => Db.GetQuery<Promotion>().Where(p => p.Id == promotionId && p.OwnerMerchantId == merchantId).FetchAsync();

    public async Task<bool> HasCustomerUsedPromotionAsync(DbObjectId promotionId, DbObjectId customerId)
        => await GetCustomerUsageCountAsync(promotionId, customerId) > 0;

    /// <summary>
    /// Counts this customer's usage rows for the promotion, whatever merchant they carry.
    /// </summary>
    public async Task<int> GetCustomerUsageCountAsync(DbObjectId promotionId, DbObjectId customerId)
        => (int)await Db.GetQuery<PromotionUsage>().Where(u => u.PromotionId == promotionId && u.CustomerId == customerId).CountAsync();

    /// <summary>Whether no other promotion of the merchant has the code.</summary>
    public async Task<bool> IsCodeUniqueAsync(string code, DbObjectId merchantId, DbObjectId? excludePromotionId = null)
        => await GetPromotionByCodeAsync(code, merchantId) is not { } existing || existing.Id == excludePromotionId;

    public Task<Promotion> CreatePromotionAsync(Promotion promotion) => CreateAsync(promotion);

    /// <summary>
    /// ModifiedOnUtc is stamped before the write, so the stored copy carries it.
    /// </summary>
    public async Task<Promotion> UpdatePromotionAsync(Promotion promotion)
    {
        promotion.ModifiedOnUtc = DateTime.UtcNow;
        await UpdateAsync(promotion);
        return promotion;
    }

    /// <summary>
    /// Returns true only when a promotion of this merchant was removed; an id that belongs to
    /// another merchant deletes nothing.
    /// </summary>
    public async Task<bool> DeletePromotionAsync(DbObjectId promotionId, DbObjectId merchantId)
        => (await Db.GetQuery<Promotion>().Where(p => p.Id == promotionId && p.OwnerMerchantId == merchantId).DeleteAsync())
            .DeletedCount > 0;

    /// <summary>Stores the usage and counts it on its promotion.</summary>
    public async Task<PromotionUsage> RecordUsageAsync(PromotionUsage usage)
    {
        // The usage is stored before the count changes. If no promotion with that id exists under
        // the usage's MerchantId, the usage stays stored and no count moves.
        await Db.InsertNewAsync(usage);
        if (await GetPromotionByIdAsync(usage.PromotionId, usage.MerchantId) is { } promotion)
        {
            // The count is read, raised by one in memory and written back with the whole document.
            promotion.CurrentUses++;
            await UpdateAsync(promotion);
        }
        return usage;
    }

    /// <summary>The totals of the promotion's recorded usages; null when the merchant has no such promotion.</summary>
    public async Task<PromotionAnalytics?> GetPromotionAnalyticsAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        // An unknown promotion, or one of another merchant, yields null before any usage is read.
        if (await GetPromotionByIdAsync(promotionId, merchantId) is not { } promotion)
            return null;
        var usages = await Db.GetQuery<PromotionUsage>().Where(u => u.PromotionId == promotionId && u.MerchantId == merchantId).ToListAsync();
        // Example: three usages by two customers, with discounts of 5, 5 and 10, give TotalUses 3,
        // UniqueCustomers 2 and TotalDiscountAmount 20.
        return new PromotionAnalytics
        {
            PromotionId = promotionId,
            Code = promotion.Code,
            TotalUses = usages.Count,
            UniqueCustomers = usages.Select(u => u.CustomerId).Distinct().Count(),
            TotalDiscountAmount = usages.Sum(u => u.DiscountAmount),
            TotalOrderValue = usages.Sum(u => u.OrderTotal)
        };
    }
}
