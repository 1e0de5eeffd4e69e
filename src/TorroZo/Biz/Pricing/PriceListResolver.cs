using TorroZo.Biz.Products;

namespace TorroZo.Biz.Pricing;

/// <summary>
/// Picks the price of a product for a customer: the entry on the customer's own list, else the
/// entry on the customer group's list, else the product's list price. A list counts only when it
/// is active, in the requested currency and has an entry for the product.
/// </summary>
public static class PriceListResolver
{
    public static PriceResolution Resolve(Product product, int quantity, string? groupId, string currency,
        PriceList? customerList, PriceList? groupList)
    {
        ArgumentNullException.ThrowIfNull(product);
        if (quantity < 1)
            throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity must be at least 1");

        foreach (var (list, source) in new[] { (customerList, PriceSource.CustomerPriceList), (groupList, PriceSource.GroupPriceList) })
        {
            var entry = list is { IsActive: true } && string.Equals(list.Currency, currency, StringComparison.OrdinalIgnoreCase)
                ? list.Entries?.FirstOrDefault(e => e.ProductId == product.Id)
                : null;
            if (entry != null)
                return new PriceResolution(product.Id, quantity, list!.Currency, entry.Price, entry.Price * quantity,
                    source, list.Id, groupId);
        }

        return new PriceResolution(product.Id, quantity, currency, product.Price, product.Price * quantity,
            PriceSource.ListPrice, null, groupId);
    }
}
