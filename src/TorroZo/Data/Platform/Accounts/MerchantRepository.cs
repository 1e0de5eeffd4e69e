/*
 * Reads, stores and searches merchant accounts.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Data.Platform.Accounts;

/// <summary>Merchant accounts.</summary>
public class MerchantRepository(PlatformDb db) : PlatformRepository<Merchant>(db)
{
    public Task<Merchant?> GetMerchantAccountAsync(DbObjectId merchantId)
        => Db.GetQuery<Merchant>().Where(m => m.Id == merchantId).FetchAsync();

    /// <summary>Stores a new account (giving it its id) or replaces the stored one.</summary>
    public async Task SaveAsync(Merchant merchant)
    {
        // An empty id skips the update, and an update that reports false also falls through to
        // creating the account.
        if (merchant.Id == DbObjectId.Empty || !await UpdateAsync(merchant))
            await CreateAsync(merchant);
    }

    public async Task<Merchant?> CreateMerchantAsync(Merchant merchant) => await CreateAsync(merchant);

    public Task<List<Merchant>> GetAllActiveMerchantsAsync()
        => Db.GetQuery<Merchant>().Where(m => m.Status == EntityStatus.Active).ToListAsync();

    /// <summary>
    /// Matches the search on name or company name and sorts by name. A negative page index counts
    /// as zero, so page index 2 with size 25 skips 50 and takes 25.
    /// </summary>
    public async Task<MerchantCollection> SearchMerchantsAsync(MerchantQuery query)
        => [.. await Db.GetQuery<Merchant>().Where(m => Matches(query.Name, m.Name, m.CompanyName))
            .OrderBy(m => m.Name).Skip(Math.Max(query.PageIndex, 0) * query.PageSize).Take(query.PageSize).ToListAsync()];
}
