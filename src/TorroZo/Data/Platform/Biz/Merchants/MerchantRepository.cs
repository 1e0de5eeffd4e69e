/*
 * Reads merchants: one by email ignoring case, a filtered page by search text and status, or the
 * region of a merchant found by id.
 */
using TorroZo.Biz.Merchants;

namespace TorroZo.Data.Platform.Biz.Merchants;

public class MerchantRepository(PlatformDb db) : PlatformRepository<Merchant>(db), IMerchantRepository
{
    public Task<Merchant?> GetByEmailAsync(string email)
        => Db.GetQuery<Merchant>().Where(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase)).FetchAsync();

    public Task<List<Merchant>> ListAsync(int page, int pageSize, string? search, MerchantStatus? status)
        => PageAsync(page, pageSize, m => Matches(search, m.BusinessName, m.Email) && (status == null || m.Status == status));

    /// <summary>
    /// Null both when no merchant has this id and when the merchant found has no region.
    /// </summary>
    public async Task<string?> GetOwningRegionAsync(string merchantId) => (await GetByIdAsync(merchantId))?.Region;
}
