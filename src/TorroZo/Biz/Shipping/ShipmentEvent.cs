namespace TorroZo.Biz.Shipping;

/// <summary>One tracking event recorded on a shipment, polled or pushed by the carrier.</summary>
public class ShipmentEvent
{
    public string TrackingNumber { get; set; } = string.Empty;

    public string CarrierCode { get; set; } = string.Empty;

    public ShipmentStatus Status { get; set; }

    public string? Location { get; set; }

    public string? Description { get; set; }

    public DateTime OccurredAt { get; set; }

    public ShipmentEventSource Source { get; set; }
}
