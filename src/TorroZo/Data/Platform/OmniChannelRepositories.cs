/*
 * Repositories for sales channels, shipping providers, merchant shipping rates, OeSterling
 * accounts and usage events, and per-channel stock allocations, each derived from
 * PlatformRepository for get, create, update and delete by id. Their list methods hand PageAsync a
 * filter in which a null argument drops that condition. TotalSpentAsync and GetByCountryAsync read
 * every match through one page of size int.MaxValue. Wallet and stock changes follow a read, check
 * and replace path: the entity is loaded, the new amount is tested against its bounds, and
 * UpdateAsync writes the whole entity back.
 */
using TorroZo.Biz.OmniChannel;

namespace TorroZo.Data.Platform;

/// <summary>Sales channels of the simple channel service.</summary>
public interface IEnhancedSalesChannelRepository
{
    Task<EnhancedSalesChannel?> GetByIdAsync(string id);
    Task<List<EnhancedSalesChannel>> ListAsync(int page, int pageSize, SalesChannelType? type = null, bool? isActive = null);
    Task<EnhancedSalesChannel> CreateAsync(EnhancedSalesChannel channel);
    Task<bool> UpdateAsync(EnhancedSalesChannel channel);
    Task<bool> DeleteAsync(string id);
    Task<int> CountAsync();
    /// <summary>The revenue of every channel.</summary>
    Task<decimal> TotalRevenueAsync();
}

public class EnhancedSalesChannelRepository(PlatformDb db)
    : PlatformRepository<EnhancedSalesChannel>(db), IEnhancedSalesChannelRepository
{
    /// <summary>
    /// Each null argument makes its half of the filter true. With both null, page 2 of size 10
    /// skips 10 stored channels and returns up to the next 10 of any type and state.
    /// </summary>
    public Task<List<EnhancedSalesChannel>> ListAsync(int page, int pageSize, SalesChannelType? type = null, bool? isActive = null)
        => PageAsync(page, pageSize, c => (type == null || c.Type == type) && (isActive == null || c.IsActive == isActive));

    /// <summary>
    /// Counts every stored channel with no filter; the query's count is cast to int.
    /// </summary>
    public async Task<int> CountAsync() => (int)await Db.GetQuery<EnhancedSalesChannel>().CountAsync();

    /// <summary>
    /// Loads every channel document into memory and sums TotalRevenue there, so the work grows with
    /// the number of channels; an empty collection gives 0.
    /// </summary>
    public async Task<decimal> TotalRevenueAsync() => (await Db.GetQuery<EnhancedSalesChannel>().ToListAsync()).Sum(c => c.TotalRevenue);
}

/// <summary>Merchant rates with shipping providers; the merchant filter matches the merchant the relationship names.</summary>
public interface IMerchantShippingProviderRepository
{
    Task<MerchantShippingProvider?> GetByIdAsync(string id);
    Task<List<MerchantShippingProvider>> ListAsync(int page, int pageSize, string? merchantId = null, bool? isActive = null);
    Task<MerchantShippingProvider> CreateAsync(MerchantShippingProvider relationship);
    Task<bool> UpdateAsync(MerchantShippingProvider relationship);
    Task<bool> DeleteAsync(string id);
}

public class MerchantShippingProviderRepository(PlatformDb db)
    : PlatformRepository<MerchantShippingProvider>(db), IMerchantShippingProviderRepository
{
    /// <summary>
    /// The merchantId argument is compared with each relationship's MerchantName, so callers pass
    /// the name the relationship stores.
    /// </summary>
    public Task<List<MerchantShippingProvider>> ListAsync(int page, int pageSize, string? merchantId = null, bool? isActive = null)
        => PageAsync(page, pageSize, m => (merchantId == null || m.MerchantName == merchantId) && (isActive == null || m.IsActive == isActive));
}

/// <summary>Shipping-provider rate cards.</summary>
public interface IShippingProviderRepository
{
    Task<ShippingProvider?> GetByIdAsync(string id);
    Task<List<ShippingProvider>> ListAsync(int page, int pageSize, bool? isActive = null, string? country = null);
    Task<ShippingProvider> CreateAsync(ShippingProvider provider);
    Task<bool> UpdateAsync(ShippingProvider provider);
    Task<bool> DeleteAsync(string id);
    /// <summary>The active providers that ship to the country.</summary>
    Task<List<ShippingProvider>> GetByCountryAsync(string countryCode);
}

public class ShippingProviderRepository(PlatformDb db) : PlatformRepository<ShippingProvider>(db), IShippingProviderRepository
{
    /// <summary>
    /// A provider matches a country only when that exact string is an element of
    /// SupportedCountries; a null country or isActive leaves that condition out.
    /// </summary>
    public Task<List<ShippingProvider>> ListAsync(int page, int pageSize, bool? isActive = null, string? country = null)
        => PageAsync(page, pageSize, p => (isActive == null || p.IsActive == isActive) && (country == null || p.SupportedCountries.Contains(country)));

    /// <summary>
    /// Page 1 with size int.MaxValue reads every match: the skip is (1 - 1) × int.MaxValue = 0, so
    /// the product cannot overflow. Passing true for isActive keeps inactive providers out.
    /// </summary>
    public Task<List<ShippingProvider>> GetByCountryAsync(string countryCode) => ListAsync(1, int.MaxValue, true, countryCode);
}

/// <summary>OeSterling accounts with named wallets.</summary>
public interface IOeSterlingAccountRepository
{
    Task<OeSterlingAccount?> GetByIdAsync(string id);
    Task<List<OeSterlingAccount>> ListAsync(int page, int pageSize, string? ownerId = null, string? ownerType = null);
    Task<OeSterlingAccount> CreateAsync(OeSterlingAccount account);
    Task<bool> UpdateAsync(OeSterlingAccount account);
    Task<bool> DeleteAsync(string id);
    /// <summary>Credits the wallet (opening it when new); false when there is no such account.</summary>
    Task<bool> AddToWalletAsync(string accountId, string walletName, decimal amount);
    /// <summary>Debits the wallet; false when there is no such account or the wallet holds less than the amount.</summary>
    Task<bool> WithdrawFromWalletAsync(string accountId, string walletName, decimal amount);
    /// <summary>The account's total balance; 0 when there is no such account.</summary>
    Task<decimal> GetBalanceAsync(string accountId);
}

public class OeSterlingAccountRepository(PlatformDb db) : PlatformRepository<OeSterlingAccount>(db), IOeSterlingAccountRepository
{
    public Task<List<OeSterlingAccount>> ListAsync(int page, int pageSize, string? ownerId = null, string? ownerType = null)
        => PageAsync(page, pageSize, a => (ownerId == null || a.OwnerId == ownerId) && (ownerType == null || a.OwnerType == ownerType));

    public Task<bool> AddToWalletAsync(string accountId, string walletName, decimal amount)
        => ChangeWalletAsync(accountId, walletName, amount);

    /// <summary>
    /// The amount is negated and sent down the same path as a credit, so both directions meet the
    /// same below-zero check.
    /// </summary>
    public Task<bool> WithdrawFromWalletAsync(string accountId, string walletName, decimal amount)
        => ChangeWalletAsync(accountId, walletName, -amount);

    /// <summary>
    /// Reads TotalBalance from the stored account. An unknown id, or one that does not parse as an
    /// object id, gives 0 rather than an error.
    /// </summary>
    public async Task<decimal> GetBalanceAsync(string accountId) => (await GetByIdAsync(accountId))?.TotalBalance ?? 0;

    private async Task<bool> ChangeWalletAsync(string accountId, string walletName, decimal change)
    {
        // The base GetByIdAsync is used, so a tenant bound with BindTenant limits which accounts
        // are found, and an id that does not parse yields null, reported as false.
        var account = await GetByIdAsync(accountId);
        if (account == null)
            return false;
        // A wallet not yet in the dictionary counts as 0, which is how a credit opens a new
        // wallet: crediting 25 to a missing wallet gives 25.
        var balance = account.Wallets.GetValueOrDefault(walletName) + change;
        // Example: a wallet holding 50 and a withdrawal of 60 gives −10, so the call returns false
        // and nothing is written; withdrawing exactly 50 leaves 0 and is allowed.
        if (balance < 0)
            return false;
        // Assigning through the indexer adds the wallet when it is missing and overwrites it
        // otherwise.
        account.Wallets[walletName] = balance;
        account.ModifiedOnUtc = DateTime.UtcNow;
        // The result is UpdateAsync's: false when no stored account with this id is replaced.
        return await UpdateAsync(account);
    }
}

/// <summary>OeSterling usage events.</summary>
public interface IOeSterlingUsageEventRepository
{
    Task<OeSterlingUsageEvent?> GetByIdAsync(string id);
    Task<List<OeSterlingUsageEvent>> ListAsync(int page, int pageSize, string? accountId = null, string? eventType = null);
    Task<OeSterlingUsageEvent> CreateAsync(OeSterlingUsageEvent usageEvent);
    Task<bool> DeleteAsync(string id);
    /// <summary>What the account spent, reversed events left out.</summary>
    Task<decimal> TotalSpentAsync(string accountId);
}

public class OeSterlingUsageEventRepository(PlatformDb db)
    : PlatformRepository<OeSterlingUsageEvent>(db), IOeSterlingUsageEventRepository
{
    public Task<List<OeSterlingUsageEvent>> ListAsync(int page, int pageSize, string? accountId = null, string? eventType = null)
        => PageAsync(page, pageSize, e => (accountId == null || e.AccountId == accountId) && (eventType == null || e.EventType == eventType));

    /// <summary>
    /// Reads all of the account's events through one unbounded page, drops those with IsReversed
    /// set and sums Amount in memory; an account with no events gives 0.
    /// </summary>
    public async Task<decimal> TotalSpentAsync(string accountId)
        => (await ListAsync(1, int.MaxValue, accountId)).Where(e => !e.IsReversed).Sum(e => e.Amount);
}

/// <summary>Channel stock allocations by channel (its name) and SKU.</summary>
public interface ISalesChannelStockAllocationRepository
{
    Task<SalesChannelStockAllocation?> GetByIdAsync(string id);
    Task<List<SalesChannelStockAllocation>> ListAsync(int page, int pageSize, string? channelId, string? sku);
    Task<SalesChannelStockAllocation> CreateAsync(SalesChannelStockAllocation allocation);
    Task<bool> UpdateAsync(SalesChannelStockAllocation allocation);
    Task<bool> DeleteAsync(string id);
    /// <summary>Reserves from the available stock; false when there is no allocation or too little is available.</summary>
    Task<bool> ReserveStockAsync(string channelId, string sku, int quantity);
    /// <summary>Gives reserved stock back; false when there is no allocation or less is reserved.</summary>
    Task<bool> ReleaseStockAsync(string channelId, string sku, int quantity);
}

public class SalesChannelStockAllocationRepository(PlatformDb db)
    : PlatformRepository<SalesChannelStockAllocation>(db), ISalesChannelStockAllocationRepository
{
    /// <summary>
    /// channelId is compared with the allocation's ChannelName and sku with ProductSku; a null
    /// argument leaves that condition out.
    /// </summary>
    public Task<List<SalesChannelStockAllocation>> ListAsync(int page, int pageSize, string? channelId, string? sku)
        => PageAsync(page, pageSize, a => (channelId == null || a.ChannelName == channelId) && (sku == null || a.ProductSku == sku));

    public Task<bool> ReserveStockAsync(string channelId, string sku, int quantity) => ReserveAsync(channelId, sku, quantity);

    /// <summary>
    /// The quantity is negated, so releasing subtracts from ReservedQuantity through the same
    /// bounds check that reserving uses.
    /// </summary>
    public Task<bool> ReleaseStockAsync(string channelId, string sku, int quantity) => ReserveAsync(channelId, sku, -quantity);

    private async Task<bool> ReserveAsync(string channelId, string sku, int change)
    {
        // Only the first allocation for the channel and SKU is used (page 1 of size 1); any
        // further matches are not touched.
        var allocation = (await ListAsync(1, 1, channelId, sku)).FirstOrDefault();
        // ReservedQuantity must stay within 0 to AllocatedQuantity. Example: allocated 10 and
        // reserved 7: reserving 3 gives 10 and passes, reserving 4 gives 11 and fails, releasing 8
        // gives −1 and fails.
        if (allocation == null || allocation.ReservedQuantity + change < 0 || allocation.ReservedQuantity + change > allocation.AllocatedQuantity)
            return false;
        allocation.ReservedQuantity += change;
        // The change time is stamped before the whole allocation is written back by UpdateAsync.
        allocation.ModifiedOnUtc = DateTime.UtcNow;
        return await UpdateAsync(allocation);
    }
}
