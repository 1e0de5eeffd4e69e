using TorroZo.Common.Platform.Biz.Inventory;

namespace TorroZo.Data.Platform.Biz.Inventory;

/// <summary>Merchants' product stock records.</summary>
public class ProductStockRepository(PlatformDb db) : PlatformRepository<ProductStock>(db)
{
    public async Task<ProductStockCollection> GetProductStockLevelsAsync(ProductStockQuery query)
        => [.. await Db.GetQuery<ProductStock>().Where(s => query.ProductId == null || s.ProductId == query.ProductId).ToListAsync()];

    /// <summary>The record of the product and variant for the merchant; a location, when given, must match too.</summary>
    public Task<ProductStock?> GetByProductIdAsync(DbObjectId productId, DbObjectId? variantId, DbObjectId merchantId,
        DbObjectId? locationId = null)
        => Db.GetQuery<ProductStock>().Where(s => s.ProductId == productId && s.ProductVariantId == variantId
                                                  && s.OwnerMerchantId == merchantId
                                                  && (locationId == null || s.LocationId == locationId)).FetchAsync();

    /// <summary>Stores a new record (giving it its id) or replaces the stored one.</summary>
    public async Task<ProductStock> SaveAsync(ProductStock stock)
    {
        if (stock.Id == DbObjectId.Empty || !await UpdateAsync(stock))
            await CreateAsync(stock);
        return stock;
    }
}
