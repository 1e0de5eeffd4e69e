/*
 * Reads addresses scoped to one merchant: every lookup also requires OwnerMerchantId to equal the
 * given merchant, so an id from another merchant finds nothing. An address is owned through either
 * a contact id field or a customer id field, and the purpose lookup tries both.
 */
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Data.Platform.Directory;

/// <summary>Merchants' addresses of contacts and customers.</summary>
public class AddressRepository(PlatformDb db) : PlatformRepository<Address>(db)
{
    /// <summary>
    /// Matches only the contact owner field; addresses owned through the customer field need
    /// GetByCustomerIdAsync.
    /// </summary>
    public Task<List<Address>> GetByContactIdAsync(DbObjectId contactId, DbObjectId merchantId)
        => Db.GetQuery<Address>().Where(a => a.OwnerContactId == contactId && a.OwnerMerchantId == merchantId).ToListAsync();

    public Task<List<Address>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
        => Db.GetQuery<Address>().Where(a => a.OwnerCustomerId == customerId && a.OwnerMerchantId == merchantId).ToListAsync();

    /// <summary>The addresses of one purpose of a contact or customer.</summary>
    public Task<List<Address>> GetByPurposeAsync(DbObjectId ownerId, AddressPurpose purpose, DbObjectId merchantId)
        => Db.GetQuery<Address>().Where(a => (a.OwnerContactId == ownerId || a.OwnerCustomerId == ownerId)
                                             && a.AddressPurpose == purpose && a.OwnerMerchantId == merchantId).ToListAsync();

    /// <summary>Replaces the stored address; null when there is none.</summary>
    public async Task<Address?> SaveAsync(Address address) => await UpdateAsync(address) ? address : null;

    /// <summary>
    /// Counts instead of fetching; true for one or more matches, so it tells the caller whether the
    /// id exists under this merchant at all.
    /// </summary>
    public async Task<bool> ExistsAsync(DbObjectId id, DbObjectId merchantId)
        => await Db.GetQuery<Address>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId).CountAsync() > 0;
}
