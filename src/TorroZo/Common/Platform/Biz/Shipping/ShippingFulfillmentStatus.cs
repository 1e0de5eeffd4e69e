namespace TorroZo.Common.Platform.Biz.Shipping;

/// <summary>How far an order has been shipped.</summary>
public enum ShippingFulfillmentStatus
{
    NotShipped,
    PartiallyShipped,
    Shipped,
    Delivered
}
