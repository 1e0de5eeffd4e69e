using TorroZo.Common.Platform.Biz.Products;

namespace TorroZo.Data.Platform.Biz.Products;

/// <summary>Merchants' catalogue products.</summary>
public class ProductRepository(PlatformDb db) : PlatformRepository<Product>(db)
{
    /// <summary>The first page of the merchant's products whose names contain the keywords (ignoring case), by name.</summary>
    public async Task<IEnumerable<Product>> GetProductsAsync(ProductQuery query)
        => await Db.GetQuery<Product>()
            .Where(p => p.OwnerMerchantId == query.OwnerMerchantId && Matches(query.NameKeywords, p.Name))
            .OrderBy(p => p.Name).Take(query.PageSize).ToListAsync();
}
