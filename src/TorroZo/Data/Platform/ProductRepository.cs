/*
 * Products are paged and counted with one shared predicate, combining a name-or-description search
 * with an exact category id, so a count agrees with the pages a list returns.
 */
using TorroZo.Biz.Products;

namespace TorroZo.Data.Platform;

/// <summary>Products; a search matches the name or description, a category filter the category id.</summary>
public interface IProductRepository
{
    Task<Product?> GetByIdAsync(string id);
    Task<List<Product>> ListAsync(int page, int pageSize, string? search, string? categoryId);
    Task<Product> CreateAsync(Product product);
    Task<bool> UpdateAsync(Product product);
    Task<bool> DeleteAsync(string id);
    Task<int> CountAsync(string? search, string? categoryId);
}

public class ProductRepository(PlatformDb db) : PlatformRepository<Product>(db), IProductRepository
{
    /// <summary>
    /// A null categoryId lists products of every category; otherwise the category id must be
    /// exactly equal.
    /// </summary>
    public Task<List<Product>> ListAsync(int page, int pageSize, string? search, string? categoryId)
        => PageAsync(page, pageSize, p => Matches(search, p.Name, p.Description) && (categoryId == null || p.CategoryId == categoryId));

    /// <summary>
    /// This uses the same predicate as ListAsync, and the query's count is cast to int.
    /// </summary>
    public async Task<int> CountAsync(string? search, string? categoryId)
        => (int)await Db.GetQuery<Product>()
            .Where(p => Matches(search, p.Name, p.Description) && (categoryId == null || p.CategoryId == categoryId)).CountAsync();
}
