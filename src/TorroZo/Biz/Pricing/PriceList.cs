namespace TorroZo.Biz.Pricing;

/// <summary>
/// A B2B price list: prices per product in one currency, with the order minimums that apply to a
/// first order and to reorders.
/// </summary>
public class PriceList : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string Currency { get; set; } = string.Empty;

    public decimal FirstOrderMinimum { get; set; }

    public decimal ReorderMinimum { get; set; }

    public List<PriceListEntry>? Entries { get; set; } = [];

    public bool IsActive { get; set; } = true;

    public int Version { get; set; }
}

/// <summary>The price of one product on a price list.</summary>
public class PriceListEntry
{
    public DbObjectId ProductId { get; set; }

    public decimal Price { get; set; }
}
