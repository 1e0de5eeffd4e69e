/*
 * Looks up customers by email, pages them with a search over email and names, and lists one
 * merchant's customers.
 */
using TorroZo.Biz.Customers;

namespace TorroZo.Data.Platform.Accounts;

/// <summary>The store's customers; a search matches the email or a name.</summary>
public class CustomerRepository(PlatformDb db) : PlatformRepository<Customer>(db), ICustomerRepository
{
    public Task<Customer?> GetByEmailAsync(string email)
        => Db.GetQuery<Customer>().Where(c => c.Email == email).FetchAsync();

    public Task<List<Customer>> ListAsync(int page, int pageSize, string? search)
        => PageAsync(page, pageSize, c => Matches(search, c.Email, c.FirstName, c.LastName));

    /// <summary>
    /// Returns all of the merchant's customers, with no paging.
    /// </summary>
    public Task<List<Customer>> GetByMerchantAsync(DbObjectId merchantId)
        => Db.GetQuery<Customer>().Where(c => c.OwnerMerchantId == merchantId).ToListAsync();
}
