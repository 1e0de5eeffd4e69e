namespace TorroZo.Biz.Shipping;

/// <summary>What a tenant asks carriers to quote: the lane, the parcels, the currency and the Incoterm.</summary>
public sealed class ShipmentQuoteRequest
{
    public string TenantId { get; set; } = string.Empty;

    public string OriginCountry { get; set; } = string.Empty;

    public string? OriginPostalCode { get; set; }

    public string DestinationCountry { get; set; } = string.Empty;

    public string? DestinationPostalCode { get; set; }

    public string? DestinationRegion { get; set; }

    public IReadOnlyList<Parcel> Parcels { get; set; } = [];

    public string Currency { get; set; } = "GBP";

    public Incoterm? Incoterm { get; set; }
}
