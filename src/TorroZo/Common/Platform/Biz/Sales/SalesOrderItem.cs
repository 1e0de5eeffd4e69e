namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>One line of a sales order.</summary>
public class SalesOrderItem
{
    public DbObjectId? ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public string? ProductName { get; set; }

    public decimal Quantity { get; set; }
}
