using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Data.Platform.Biz.Sales;

/// <summary>Sales orders, per merchant.</summary>
public class SalesOrderRepository(PlatformDb db) : PlatformRepository<SalesOrder>(db)
{
    public Task<List<SalesOrder>> SearchAsync(SalesOrderQuery query)
        => Db.GetQuery<SalesOrder>()
            .Where(o => (query.CustomerId == DbObjectId.Empty || o.CustomerId == query.CustomerId)
                        && (query.MerchantId == DbObjectId.Empty || o.OwnerMerchantId == query.MerchantId))
            .ToListAsync();

    public Task<SalesOrder?> GetByOrderNumberAsync(string orderNumber, DbObjectId merchantId)
        => Db.GetQuery<SalesOrder>().Where(o => o.OrderNumber == orderNumber && o.OwnerMerchantId == merchantId).FetchAsync();
}
