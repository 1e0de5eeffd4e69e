using TorroZo.Biz.Tax;

namespace TorroZo.Biz.Orders;

/// <summary>One line of an order: unit price, quantity, tax class and unit weight.</summary>
public class OrderItem
{
    public DbObjectId? Id { get; set; }

    public decimal Price { get; set; }

    public int Quantity { get; set; }

    public TaxClass TaxClass { get; set; }

    public decimal? Weight { get; set; }
}
