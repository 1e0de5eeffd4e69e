using TorroZo.Common.Platform.Biz.Inventory;

namespace TorroZo.Data.Platform.Biz.Inventory;

/// <summary>The stock operation log; entries are only ever added.</summary>
public class ProductStockOperationLogRepository(PlatformDb db) : PlatformRepository<ProductStockOperationLog>(db)
{
    /// <summary>The entries of one stock record, newest first.</summary>
    public Task<List<ProductStockOperationLog>> GetByProductStockIdAsync(DbObjectId productStockId, int skip, int limit)
        => Db.GetQuery<ProductStockOperationLog>().Where(l => l.ProductStockId == productStockId)
            .OrderByDescending(l => l.CreatedAt).Skip(skip).Take(limit).ToListAsync();
}
