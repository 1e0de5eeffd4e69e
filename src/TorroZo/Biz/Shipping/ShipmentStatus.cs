namespace TorroZo.Biz.Shipping;

/// <summary>The state of a shipment; the names are the wire format of carrier webhooks.</summary>
public enum ShipmentStatus
{
    Draft,
    ShippingRaised,
    RateLocked,
    Booked,
    LabelCreated,
    Dispatched,
    InTransit,
    Delivered,
    Cancelled,
    Exception
}
