/*
 * Repositories for billing accounts, usage events, sales channels and stock allocations of the
 * omni-channel area. Most queries fetch one merchant's documents, or every merchant's when the id
 * is null, then filter them in memory with a delegate and pass the list to the Page extension.
 * Page sorts by a property looked up by name through reflection and slices out one page. Each
 * interface whose UpdateAsync returns the entity uses an explicit implementation that throws
 * KeyNotFoundException when the base update reports no match.
 */
using System.Reflection;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>Merchants' OeSterling billing accounts.</summary>
public interface IOeSterlingAccountRepository
{
    /// <summary>
    /// One page of the accounts the filters match (low balance: available funds under the account's
    /// threshold; the dates bound the creation time), sorted by the named member, oldest first by default.
    /// </summary>
    Task<OeSterlingAccountCollection?> GetAccountsAsync(DbObjectId? merchantId, OeSterlingAccountType? accountType,
        bool? isActive, bool? hasLowBalance, decimal? minBalance, decimal? maxBalance, DateTime? createdFrom,
        DateTime? createdTo, int page, int pageSize, string? sortBy, string? sortDirection);
    Task<OeSterlingAccount?> GetByIdAsync(string id);
    Task<OeSterlingAccount> CreateAsync(OeSterlingAccount account);
    /// <summary>Saves the account and returns it as stored.</summary>
    Task<OeSterlingAccount> UpdateAsync(OeSterlingAccount account);
    Task<bool> DeleteAsync(string id);
    /// <summary>Active accounts low on funds, or whose pending charges exceed their available funds.</summary>
    Task<OeSterlingAccountCollection?> GetAccountsRequiringAttentionAsync(DbObjectId? merchantId);
    Task<List<OeSterlingAccount>> GetAccountsWithPendingChargesAsync();
    /// <summary>Account count, active accounts, charges billed and average balance of the accounts created in the period.</summary>
    Task<Dictionary<string, decimal>> GetBillingAnalyticsAsync(DateTime? fromDate, DateTime? toDate, DbObjectId? merchantId);
}

/// <summary>
/// Account reads go through the private ListAsync, so filters on balances and nested settings run
/// over the loaded objects.
/// </summary>
public class OeSterlingAccountRepository(PlatformDb db) : PlatformRepository<OeSterlingAccount>(db), IOeSterlingAccountRepository
{
    /// <summary>
    /// Each nullable filter is skipped when null, and hasLowBalance false selects accounts that are
    /// not low. Min and max bound TotalBalance inclusively, while low balance is judged on
    /// AvailableBalance.
    /// </summary>
    public async Task<OeSterlingAccountCollection?> GetAccountsAsync(DbObjectId? merchantId, OeSterlingAccountType? accountType,
        bool? isActive, bool? hasLowBalance, decimal? minBalance, decimal? maxBalance, DateTime? createdFrom,
        DateTime? createdTo, int page, int pageSize, string? sortBy, string? sortDirection)
        => (await ListAsync(merchantId, a => (accountType == null || a.AccountType == accountType)
                && (isActive == null || a.IsActive == isActive) && (hasLowBalance == null || IsLow(a) == hasLowBalance)
                && (minBalance == null || a.TotalBalance >= minBalance) && (maxBalance == null || a.TotalBalance <= maxBalance)
                && (createdFrom == null || a.CreatedOnUtc >= createdFrom) && (createdTo == null || a.CreatedOnUtc <= createdTo)))
            .Page<OeSterlingAccount, OeSterlingAccountCollection>(page, pageSize, sortBy, sortDirection);

    /// <summary>
    /// Explicit implementation so interface callers get the account back; a failed update throws
    /// instead of returning false.
    /// </summary>
    async Task<OeSterlingAccount> IOeSterlingAccountRepository.UpdateAsync(OeSterlingAccount account)
        => await UpdateAsync(account) ? account : throw new KeyNotFoundException($"No OeSterling account {account.Id}");

    /// <summary>
    /// Page 1 with int.MaxValue as size returns every match in creation order. Pending charges are
    /// compared with AvailableBalance, so an account with 50 available and 80 pending qualifies
    /// even when it is above its low threshold.
    /// </summary>
    public async Task<OeSterlingAccountCollection?> GetAccountsRequiringAttentionAsync(DbObjectId? merchantId)
        => (await ListAsync(merchantId, a => a.IsActive && (IsLow(a) || a.UsageMetrics.PendingCharges > a.AvailableBalance)))
            .Page<OeSterlingAccount, OeSterlingAccountCollection>(1, int.MaxValue, null, null);

    /// <summary>
    /// Spans every merchant; only a pending total strictly above zero qualifies.
    /// </summary>
    public Task<List<OeSterlingAccount>> GetAccountsWithPendingChargesAsync()
        => Db.GetQuery<OeSterlingAccount>().Where(a => a.UsageMetrics.PendingCharges > 0).ToListAsync();

    public async Task<Dictionary<string, decimal>> GetBillingAnalyticsAsync(DateTime? fromDate, DateTime? toDate, DbObjectId? merchantId)
    {
        // The period selects accounts by creation time with inclusive ends; a null end leaves that
        // side open.
        var accounts = await ListAsync(merchantId, a => (fromDate == null || a.CreatedOnUtc >= fromDate) && (toDate == null || a.CreatedOnUtc <= toDate));
        // Counts are stored as decimals to fit the dictionary. TotalRevenue sums each selected
        // account's UsageMetrics.TotalCharges, so the dates choose accounts by creation time, not
        // charges by date. The average is set to 0 for no accounts because Average throws on an
        // empty sequence.
        return new()
        {
            ["TotalAccounts"] = accounts.Count,
            ["ActiveAccounts"] = accounts.Count(a => a.IsActive),
            ["TotalRevenue"] = accounts.Sum(a => a.UsageMetrics.TotalCharges),
            ["AverageAccountBalance"] = accounts.Count == 0 ? 0 : accounts.Average(a => a.TotalBalance)
        };
    }

    /// <summary>
    /// Strictly below: an AvailableBalance equal to LowBalanceThreshold is not low.
    /// </summary>
    private static bool IsLow(OeSterlingAccount account) => account.AvailableBalance < account.AccountSettings.LowBalanceThreshold;

    /// <summary>
    /// Only the merchant condition goes into the query; the delegate filter then runs over the
    /// loaded list in memory. A null merchant loads every account.
    /// </summary>
    private async Task<List<OeSterlingAccount>> ListAsync(DbObjectId? merchantId, Func<OeSterlingAccount, bool> filter)
        => (await Db.GetQuery<OeSterlingAccount>().Where(a => merchantId == null || a.MerchantId == merchantId).ToListAsync())
            .Where(filter).ToList();
}

/// <summary>OeSterling usage events, kept under the id the billing service records them for.</summary>
public interface IOeSterlingUsageEventRepository
{
    /// <summary>
    /// One page of the events recorded under the id that the filters match (the search is in the
    /// description, the dates bound the event time), newest first unless a member is named to sort by.
    /// </summary>
    Task<IEnumerable<OeSterlingUsageEvent>?> GetUsageEventsAsync(DbObjectId merchantId, string? search,
        OeSterlingUsageType? usageType, bool? processed, decimal? minTotalCost, DateTime? fromDate, DateTime? toDate,
        string? sortBy, string? sortDirection, int page, int pageSize);
    Task<OeSterlingUsageEvent> CreateAsync(OeSterlingUsageEvent usageEvent);
    /// <summary>The events recorded under the id that are not processed yet.</summary>
    Task<IEnumerable<OeSterlingUsageEvent>> GetEventsPendingBillingAsync(DbObjectId merchantId);
    Task<bool> UpdateAsync(OeSterlingUsageEvent usageEvent);
}

/// <summary>
/// Here every filter goes into the query's Where, and only sorting and paging happen on the loaded
/// list.
/// </summary>
public class OeSterlingUsageEventRepository(PlatformDb db)
    : PlatformRepository<OeSterlingUsageEvent>(db), IOeSterlingUsageEventRepository
{
    /// <summary>
    /// With no sortBy the events sort by EventTimestamp descending whatever sortDirection says;
    /// once a member is named, sortDirection applies as given. A merchant id is required here.
    /// </summary>
    public async Task<IEnumerable<OeSterlingUsageEvent>?> GetUsageEventsAsync(DbObjectId merchantId, string? search,
        OeSterlingUsageType? usageType, bool? processed, decimal? minTotalCost, DateTime? fromDate, DateTime? toDate,
        string? sortBy, string? sortDirection, int page, int pageSize)
        => (await Db.GetQuery<OeSterlingUsageEvent>()
                .Where(e => e.MerchantId == merchantId && Matches(search, e.EventDescription)
                            && (usageType == null || e.UsageType == usageType) && (processed == null || e.IsProcessed == processed)
                            && (minTotalCost == null || e.TotalCost >= minTotalCost)
                            && (fromDate == null || e.EventTimestamp >= fromDate) && (toDate == null || e.EventTimestamp <= toDate))
                .ToListAsync())
            .Page<OeSterlingUsageEvent, BaseEntityCollection<OeSterlingUsageEvent>>(page, pageSize, sortBy ?? nameof(OeSterlingUsageEvent.EventTimestamp),
                sortBy == null ? "desc" : sortDirection);

    /// <summary>
    /// Unprocessed events of the one merchant, loaded without any ordering.
    /// </summary>
    public async Task<IEnumerable<OeSterlingUsageEvent>> GetEventsPendingBillingAsync(DbObjectId merchantId)
        => await Db.GetQuery<OeSterlingUsageEvent>().Where(e => e.MerchantId == merchantId && !e.IsProcessed).ToListAsync();
}

/// <summary>Sales channels of the omni-channel service.</summary>
public interface ISalesChannelRepository
{
    Task<SalesChannel> CreateAsync(SalesChannel channel);
    Task<SalesChannel?> GetByIdAsync(string id);
    /// <summary>Saves the channel and returns it as stored.</summary>
    Task<SalesChannel> UpdateAsync(SalesChannel channel);
    Task<bool> DeleteAsync(string id);
    Task<SalesChannelCollection> GetByMerchantAsync(DbObjectId merchantId);
    /// <summary>The channels with the most revenue, most first.</summary>
    Task<SalesChannelCollection> GetTopPerformingChannelsAsync(DbObjectId? merchantId, int count);
    /// <summary>The revenue of the channels created in the period (open ends are unbounded).</summary>
    Task<decimal> GetTotalRevenueAsync(DbObjectId? merchantId, DateTime? fromDate, DateTime? toDate);
    /// <summary>
    /// Revenue summed per channel type over the channels created in the period; a type with no such
    /// channel is absent from the dictionary.
    /// </summary>
    Task<Dictionary<SalesChannelType, decimal>> GetRevenueByChannelTypeAsync(DbObjectId? merchantId, DateTime? fromDate, DateTime? toDate);
    /// <summary>Sets the active flag of the listed channels; false when none of them exists.</summary>
    Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> channelIds, bool isActive);
    /// <summary>One page of the channels the filters match, sorted by the named member, oldest first by default.</summary>
    Task<SalesChannelCollection> GetChannelsAsync(DbObjectId? ownerMerchantId, SalesChannelType? channelType,
        ProductFeedType? marketplacePlatform, bool? isActive, bool? orderSyncEnabled, bool? inventorySyncEnabled,
        decimal? minRevenue, int? minOrders, int page, int pageSize, string? sortBy, string? sortDirection);
    /// <summary>
    /// Every channel of the merchant, or of all merchants when null, keyed by its type; only the
    /// types that occur appear.
    /// </summary>
    Task<Dictionary<SalesChannelType, List<SalesChannel>>> GetChannelsGroupedByTypeAsync(DbObjectId? ownerMerchantId);
}

/// <summary>
/// Every read goes through ListAsync, so channel filters, revenue sums and groupings all run on the
/// loaded list.
/// </summary>
public class SalesChannelRepository(PlatformDb db) : PlatformRepository<SalesChannel>(db), ISalesChannelRepository
{
    /// <summary>
    /// Stamps ModifiedOnUtc on the caller's object before saving, so the object carries the new
    /// time even when no stored channel matches and the method throws.
    /// </summary>
    async Task<SalesChannel> ISalesChannelRepository.UpdateAsync(SalesChannel channel)
    {
        channel.ModifiedOnUtc = DateTime.UtcNow;
        return await UpdateAsync(channel) ? channel : throw new KeyNotFoundException($"No sales channel {channel.Id}");
    }

    /// <summary>
    /// Page 1 of size int.MaxValue with no sort returns all of the merchant's channels, oldest
    /// first.
    /// </summary>
    public async Task<SalesChannelCollection> GetByMerchantAsync(DbObjectId merchantId)
        => (await ListAsync(merchantId, _ => true)).Page<SalesChannel, SalesChannelCollection>(1, int.MaxValue, null, null)!;

    /// <summary>
    /// A negative count becomes 0 and yields an empty collection; otherwise channels sort by
    /// TotalRevenue through the named property, highest first.
    /// </summary>
    public async Task<SalesChannelCollection> GetTopPerformingChannelsAsync(DbObjectId? merchantId, int count)
        => (await ListAsync(merchantId, _ => true)).Page<SalesChannel, SalesChannelCollection>(1, Math.Max(0, count), nameof(SalesChannel.TotalRevenue), "desc")!;

    /// <summary>
    /// The dates pick channels by creation time, and each picked channel adds its whole
    /// TotalRevenue, not revenue dated within the period.
    /// </summary>
    public async Task<decimal> GetTotalRevenueAsync(DbObjectId? merchantId, DateTime? fromDate, DateTime? toDate)
        => (await ListAsync(merchantId, c => InPeriod(c, fromDate, toDate))).Sum(c => c.TotalRevenue);

    public async Task<Dictionary<SalesChannelType, decimal>> GetRevenueByChannelTypeAsync(DbObjectId? merchantId, DateTime? fromDate, DateTime? toDate)
        => (await ListAsync(merchantId, c => InPeriod(c, fromDate, toDate)))
            .GroupBy(c => c.ChannelType).ToDictionary(g => g.Key, g => g.Sum(c => c.TotalRevenue));

    /// <summary>
    /// Each id is loaded and saved on its own, so a failure part-way leaves the channels already
    /// saved changed.
    /// </summary>
    public async Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> channelIds, bool isActive)
    {
        var updated = 0;
        // Distinct keeps a repeated id from being loaded and saved twice.
        foreach (var id in channelIds.Distinct())
        {
            // An unknown id is skipped instead of failing the call.
            if (await GetByIdAsync(id) is not { } channel)
                continue;
            channel.IsActive = isActive;
            channel.ModifiedOnUtc = DateTime.UtcNow;
            // Only a save the base reports as successful is counted.
            updated += await UpdateAsync(channel) ? 1 : 0;
        }
        // True once at least one save succeeded; an empty list or only unknown ids give false.
        return updated > 0;
    }

    /// <summary>
    /// Each null filter is skipped; minimum revenue and order counts are inclusive, and the two
    /// sync flags are read from the nested SyncSettings.
    /// </summary>
    public async Task<SalesChannelCollection> GetChannelsAsync(DbObjectId? ownerMerchantId, SalesChannelType? channelType,
        ProductFeedType? marketplacePlatform, bool? isActive, bool? orderSyncEnabled, bool? inventorySyncEnabled,
        decimal? minRevenue, int? minOrders, int page, int pageSize, string? sortBy, string? sortDirection)
        => (await ListAsync(ownerMerchantId, c => (channelType == null || c.ChannelType == channelType)
                && (marketplacePlatform == null || c.MarketplacePlatform == marketplacePlatform) && (isActive == null || c.IsActive == isActive)
                && (orderSyncEnabled == null || c.SyncSettings.OrderSyncEnabled == orderSyncEnabled)
                && (inventorySyncEnabled == null || c.SyncSettings.InventorySyncEnabled == inventorySyncEnabled)
                && (minRevenue == null || c.TotalRevenue >= minRevenue) && (minOrders == null || c.TotalOrders >= minOrders)))
            .Page<SalesChannel, SalesChannelCollection>(page, pageSize, sortBy, sortDirection)!;

    public async Task<Dictionary<SalesChannelType, List<SalesChannel>>> GetChannelsGroupedByTypeAsync(DbObjectId? ownerMerchantId)
        => (await ListAsync(ownerMerchantId, _ => true)).GroupBy(c => c.ChannelType).ToDictionary(g => g.Key, g => g.ToList());

    /// <summary>
    /// Both ends compare inclusively on CreatedOnUtc; a null end leaves that side open.
    /// </summary>
    private static bool InPeriod(SalesChannel channel, DateTime? fromDate, DateTime? toDate)
        => (fromDate == null || channel.CreatedOnUtc >= fromDate) && (toDate == null || channel.CreatedOnUtc <= toDate);

    /// <summary>
    /// A null merchant loads every merchant's channels before the delegate filter runs in memory.
    /// </summary>
    private async Task<List<SalesChannel>> ListAsync(DbObjectId? merchantId, Func<SalesChannel, bool> filter)
        => (await Db.GetQuery<SalesChannel>().Where(c => merchantId == null || c.OwnerMerchantId == merchantId).ToListAsync())
            .Where(filter).ToList();
}

/// <summary>
/// Channel stock allocations. Low stock: the available quantity is at or below the minimum
/// threshold; restock required: at or below the reorder trigger; an alert is either.
/// </summary>
public interface ISalesChannelStockAllocationRepository
{
    /// <summary>One page of the allocations the filters match, sorted by the named member, oldest first by default.</summary>
    Task<SalesChannelStockAllocationCollection> GetAllocationsAsync(DbObjectId? merchantId, DbObjectId? salesChannelId,
        DbObjectId? productId, SalesChannelStockAllocationType? allocationType, SalesChannelFulfillmentType? fulfillmentType,
        SalesChannelStockStatus? stockStatus, bool? lowStockOnly, bool? alertsOnly, bool? restockRequiredOnly,
        int page, int pageSize, string? sortBy, string? sortDirection);
    Task<SalesChannelStockAllocation?> GetByIdAsync(string id);
    Task<SalesChannelStockAllocation> CreateAsync(SalesChannelStockAllocation allocation);
    /// <summary>Saves the allocation and returns it as stored.</summary>
    Task<SalesChannelStockAllocation> UpdateAsync(SalesChannelStockAllocation allocation);
    Task<bool> DeleteAsync(string id);
    Task<SalesChannelStockAllocationCollection> GetRestockRequiredAsync(DbObjectId? merchantId);
    /// <summary>The allocations by the id of their sales channel.</summary>
    Task<Dictionary<string, List<SalesChannelStockAllocation>>> GetAllocationsGroupedByChannelAsync(DbObjectId? merchantId);
}

/// <summary>
/// Follows the same load-then-filter pattern as the channel repository, with low stock and restock
/// judged by the two helpers below.
/// </summary>
public class SalesChannelStockAllocationRepository(PlatformDb db)
    : PlatformRepository<SalesChannelStockAllocation>(db), ISalesChannelStockAllocationRepository
{
    /// <summary>
    /// The three only-flags apply only when true; false and null both turn them off, so
    /// lowStockOnly false does not select allocations above the threshold. alertsOnly keeps an
    /// allocation that is either low or due for restock.
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetAllocationsAsync(DbObjectId? merchantId, DbObjectId? salesChannelId,
        DbObjectId? productId, SalesChannelStockAllocationType? allocationType, SalesChannelFulfillmentType? fulfillmentType,
        SalesChannelStockStatus? stockStatus, bool? lowStockOnly, bool? alertsOnly, bool? restockRequiredOnly,
        int page, int pageSize, string? sortBy, string? sortDirection)
        => (await ListAsync(merchantId, a => (salesChannelId == null || a.SalesChannelId == salesChannelId)
                && (productId == null || a.ProductId == productId) && (allocationType == null || a.AllocationType == allocationType)
                && (fulfillmentType == null || a.FulfillmentType == fulfillmentType) && (stockStatus == null || a.StockStatus == stockStatus)
                && (lowStockOnly != true || IsLow(a)) && (restockRequiredOnly != true || NeedsRestock(a))
                && (alertsOnly != true || IsLow(a) || NeedsRestock(a))))
            .Page<SalesChannelStockAllocation, SalesChannelStockAllocationCollection>(page, pageSize, sortBy, sortDirection)!;

    /// <summary>
    /// Returns the allocation as saved, or throws KeyNotFoundException when no stored allocation
    /// matches.
    /// </summary>
    async Task<SalesChannelStockAllocation> ISalesChannelStockAllocationRepository.UpdateAsync(SalesChannelStockAllocation allocation)
        => await UpdateAsync(allocation) ? allocation : throw new KeyNotFoundException($"No stock allocation {allocation.Id}");

    /// <summary>
    /// Every allocation at or below its reorder trigger, in creation order.
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetRestockRequiredAsync(DbObjectId? merchantId)
        => (await ListAsync(merchantId, NeedsRestock)).Page<SalesChannelStockAllocation, SalesChannelStockAllocationCollection>(1, int.MaxValue, null, null)!;

    /// <summary>
    /// Keys are SalesChannelId rendered as a string, so lookups must use that same string form.
    /// </summary>
    public async Task<Dictionary<string, List<SalesChannelStockAllocation>>> GetAllocationsGroupedByChannelAsync(DbObjectId? merchantId)
        => (await ListAsync(merchantId, _ => true)).GroupBy(a => a.SalesChannelId.ToString()).ToDictionary(g => g.Key, g => g.ToList());

    /// <summary>
    /// At or below: available 5 with a threshold of 5 counts as low.
    /// </summary>
    private static bool IsLow(SalesChannelStockAllocation allocation) => allocation.AvailableQuantity <= allocation.MinimumStockThreshold;

    /// <summary>
    /// Also inclusive: with a trigger of 10, available 10 needs restock and 11 does not.
    /// </summary>
    private static bool NeedsRestock(SalesChannelStockAllocation allocation) => allocation.AvailableQuantity <= allocation.ReorderTriggerQuantity;

    /// <summary>
    /// A null merchant loads every merchant's allocations before the delegate filter runs in
    /// memory.
    /// </summary>
    private async Task<List<SalesChannelStockAllocation>> ListAsync(DbObjectId? merchantId, Func<SalesChannelStockAllocation, bool> filter)
        => (await Db.GetQuery<SalesChannelStockAllocation>().Where(a => merchantId == null || a.MerchantId == merchantId).ToListAsync())
            .Where(filter).ToList();
}

/// <summary>Sorting and paging of loaded entities.</summary>
internal static class OmniChannelPaging
{
    /// <summary>
    /// The page (from 1) of the items sorted by the member named (any case; by creation time when
    /// none or an unknown one is named), descending when the direction is "desc".
    /// </summary>
    public static TCollection? Page<T, TCollection>(this List<T> items, int page, int pageSize, string? sortBy, string? sortDirection)
        where T : BaseEntity where TCollection : BaseEntityCollection<T>, new()
    {
        // The member is found ignoring case, so totalrevenue sorts by TotalRevenue; a name with no
        // public instance property falls back to creation time.
        var property = sortBy == null ? null : typeof(T).GetProperty(sortBy, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        // Values are boxed as object and ordered with the default comparer, so a property type
        // that is not comparable makes the sort throw when the page is built.
        Func<T, object?> key = property == null ? e => e.CreatedOnUtc : property.GetValue;
        // Only desc, in any case, reverses the order; null or any other direction sorts ascending.
        var sorted = string.Equals(sortDirection, "desc", StringComparison.OrdinalIgnoreCase) ? items.OrderByDescending(key) : items.OrderBy(key);
        // Pages count from 1 and anything below 1 reads as page 1; page 3 of size 10 skips 30
        // items. The full item count, not the page length, is passed on as the total.
        return sorted.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize).ToList()
            .ToBaseEntityCollection<T, TCollection>(items.Count);
    }
}
