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
        if (merchant.Id == DbObjectId.Empty || !await UpdateAsync(merchant))
            await CreateAsync(merchant);
    }
}
