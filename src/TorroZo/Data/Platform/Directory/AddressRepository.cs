using TorroZo.Common.Platform.Directory;

namespace TorroZo.Data.Platform.Directory;

public class AddressRepository(PlatformDb db) : PlatformRepository<Address>(db)
{
    public Task<List<Address>> GetByContactIdAsync(DbObjectId contactId, DbObjectId merchantId)
        => Db.GetQuery<Address>().Where(a => a.OwnerContactId == contactId && a.OwnerMerchantId == merchantId).ToListAsync();

    public Task<List<Address>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
        => Db.GetQuery<Address>().Where(a => a.OwnerCustomerId == customerId && a.OwnerMerchantId == merchantId).ToListAsync();
}
