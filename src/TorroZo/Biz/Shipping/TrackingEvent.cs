namespace TorroZo.Biz.Shipping;

/// <summary>One checkpoint a carrier reports for a tracking number.</summary>
public sealed record TrackingEvent(
    string TrackingNumber,
    string CarrierCode,
    ShipmentStatus Status,
    string? Location,
    string? Description,
    DateTime OccurredAt);
