using TorroZo.Biz.Tax;

namespace TorroZo.Biz.Orders;

/// <summary>One line of an order: the product, unit price, quantity, line total, tax class and unit weight.</summary>
public class OrderItem
{
    public DbObjectId? Id { get; set; }

    public string ProductId { get; set; } = string.Empty;

    public string? ProductName { get; set; }

    public decimal Total { get; set; }

    public decimal Price { get; set; }

    public int Quantity { get; set; }

    public TaxClass TaxClass { get; set; }

    public decimal? Weight { get; set; }
}
