/*
 * One order line: an optional product and variant reference, with unit, line, discount and tax
 * amounts each split into excl.-tax and tax parts.
 */
namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>One line of a sales order.</summary>
public class SalesOrderItem
{
    public DbObjectId? ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public string? ProductName { get; set; }

    /// <summary>
    /// This is a decimal, so fractional quantities fit, unlike the int quantities of quote and
    /// purchase-order lines.
    /// </summary>
    public decimal Quantity { get; set; }

    public DbObjectId Id { get; set; }

    public string? ProductVariantName { get; set; }

    public decimal UnitPriceExclTax { get; set; }

    public decimal UnitPriceTax { get; set; }

    public decimal LineTotalExclTax { get; set; }

    public decimal LineTotalTax { get; set; }

    public decimal DiscountExclTax { get; set; }

    public decimal DiscountTax { get; set; }

    public decimal TaxRate { get; set; }
}
