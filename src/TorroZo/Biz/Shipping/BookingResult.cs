namespace TorroZo.Biz.Shipping;

/// <summary>A carrier's booking: its shipment id, tracking number, cost and label reference.</summary>
public sealed record BookingResult(
    string CarrierShipmentId,
    string TrackingNumber,
    decimal Cost,
    string Currency,
    string? CarrierLabelId,
    string? LabelObjectKey,
    LabelFormat LabelFormat);
