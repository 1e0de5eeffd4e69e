/*
 * Loads every stored shipping method in one list and wraps that list in a
 * ShippingMethodCollection.
 */
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Biz.Shipping;

namespace TorroZo.Data.Platform.Biz.Shipping;

/// <summary>Shipping methods, in the order they were stored.</summary>
public class ShippingMethodRepository(PlatformDb db) : PlatformRepository<ShippingMethod>(db)
{
    public async Task<ShippingMethodCollection> GetShippingMethodsAsync(ShippingMethodQuery query)
        => new(await Db.GetQuery<ShippingMethod>().ToListAsync());
}
