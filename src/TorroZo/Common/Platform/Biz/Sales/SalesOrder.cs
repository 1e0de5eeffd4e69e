/*
 * Holds one order's header: the seller, the customer, an optional channel, the lines, and three
 * separate statuses for order, fulfilment and payment, so each status can change on its own. Money
 * is kept as pairs of excl.-tax and tax amounts for the items, for shipping and for the order as a
 * whole.
 */
using TorroZo.Common.Platform.Biz.Shipping;
using TorroZo.Common.Platform.Payments;

namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A merchant's sales order to a customer, numbered per merchant.</summary>
public class SalesOrder : BaseEntity
{
    public string OrderNumber { get; set; } = string.Empty;

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId CustomerId { get; set; }

    /// <summary>
    /// Items may be null, so any reader must handle null as well as an empty list.
    /// </summary>
    public List<SalesOrderItem>? Items { get; set; }

    public string? CustomerName { get; set; }

    public DbObjectId? SalesChannelId { get; set; }

    public OrderStatus OrderStatus { get; set; }

    public ShippingFulfillmentStatus FulfillmentStatus { get; set; }

    public PaymentStatus PaymentStatus { get; set; }

    public Directory.Address? BillingAddress { get; set; }

    public Directory.Address? ShippingAddress { get; set; }

    public Directory.Currency? Currency { get; set; }

    public decimal ItemsSubtotalExclTax { get; set; }

    public decimal ItemsSubtotalTax { get; set; }

    public decimal ShippingCostExclTax { get; set; }

    public decimal ShippingCostTax { get; set; }

    /// <summary>
    /// The class stores these totals as they are given; nothing here derives them from Items or the
    /// subtotals.
    /// </summary>
    public decimal OrderTotalExclTax { get; set; }

    public decimal OrderTotalTax { get; set; }

    public DbObjectId? ShippingMethodId { get; set; }

    public PaymentMethod? PaymentMethod { get; set; }

    public string? ShippingTrackingNumber { get; set; }

    public string? ShippingNotes { get; set; }
}
