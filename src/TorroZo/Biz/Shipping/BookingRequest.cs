namespace TorroZo.Biz.Shipping;

/// <summary>What a carrier is asked to book: the locked service, the lane, the recipient and the parcels.</summary>
public sealed class BookingRequest
{
    public string TenantId { get; set; } = string.Empty;

    public string ShipmentId { get; set; } = string.Empty;

    public string ServiceCode { get; set; } = string.Empty;

    public string OriginCountry { get; set; } = string.Empty;

    public string? OriginPostalCode { get; set; }

    public ShipmentAddress Destination { get; set; } = new();

    public IReadOnlyList<Parcel> Parcels { get; set; } = [];

    public Incoterm Incoterm { get; set; }

    public LabelFormat LabelFormat { get; set; }

    public string? Reference { get; set; }
}
