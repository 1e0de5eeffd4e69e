namespace TorroZo.Biz.Shipping;

/// <summary>
/// A tenant's shipment: the locked carrier and rate, the parcels and recipient, the carrier's
/// booking references and the tracking events received for it.
/// </summary>
public class Shipment : BaseEntity
{
    public string TenantId { get; set; } = string.Empty;

    public ShipmentStatus ShipmentStatus { get; set; }

    public string? CarrierCode { get; set; }

    public string? ServiceCode { get; set; }

    public decimal CostAmount { get; set; }

    public string? CostCurrency { get; set; }

    public Incoterm? Incoterm { get; set; }

    public ShippingRateSnapshot? RateSnapshot { get; set; }

    public List<Parcel>? Parcels { get; set; }

    public ShipmentAddress Destination { get; set; } = new();

    public LabelFormat? LabelFormat { get; set; }

    public string? CarrierShipmentId { get; set; }

    public string? TrackingNumber { get; set; }

    public string? CarrierLabelId { get; set; }

    public string? LabelObjectKey { get; set; }

    public DateTime UpdatedAt { get; set; }

    public List<ShipmentEvent> Events { get; set; } = [];
}
