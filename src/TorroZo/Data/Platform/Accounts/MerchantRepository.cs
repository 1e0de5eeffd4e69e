using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Data.Platform.Accounts;

public class MerchantRepository(PlatformDb db) : PlatformRepository<Merchant>(db)
{
    public Task<Merchant?> GetMerchantAccountAsync(DbObjectId merchantId)
        => Db.GetQuery<Merchant>().Where(m => m.Id == merchantId).FetchAsync();
}
