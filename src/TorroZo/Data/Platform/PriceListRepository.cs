/*
 * Price lists are paged and counted with one shared predicate: a name-or-currency search plus an
 * optional active filter. Because both use it, a count agrees with the pages a list returns.
 */
using TorroZo.Biz.Pricing;

namespace TorroZo.Data.Platform;

/// <summary>Price lists; a search matches the name or currency.</summary>
public interface IPriceListRepository
{
    Task<PriceList?> GetByIdAsync(string id);
    Task<List<PriceList>> ListAsync(int page, int pageSize, string? search, bool? isActive);
    Task<int> CountAsync(string? search, bool? isActive);
    Task<PriceList> CreateAsync(PriceList priceList);
    Task<bool> UpdateAsync(PriceList priceList);
    Task<bool> DeleteAsync(string id);
}

public class PriceListRepository(PlatformDb db) : PlatformRepository<PriceList>(db), IPriceListRepository
{
    /// <summary>
    /// Matches and PageAsync come from the base class. A null isActive skips the active filter, so
    /// both active and inactive lists are returned.
    /// </summary>
    public Task<List<PriceList>> ListAsync(int page, int pageSize, string? search, bool? isActive)
        => PageAsync(page, pageSize, p => Matches(search, p.Name, p.Currency) && (isActive == null || p.IsActive == isActive));

    /// <summary>
    /// This uses the same predicate as ListAsync, so the total matches the paging. The query's
    /// count is cast to int.
    /// </summary>
    public async Task<int> CountAsync(string? search, bool? isActive)
        => (int)await Db.GetQuery<PriceList>()
            .Where(p => Matches(search, p.Name, p.Currency) && (isActive == null || p.IsActive == isActive)).CountAsync();
}
