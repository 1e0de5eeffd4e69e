namespace TorroZo.Biz.Shipping;

/// <summary>The recipient of a shipment: contact and postal address.</summary>
public sealed class ShipmentAddress
{
    public string? Name { get; set; }

    public string? Company { get; set; }

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Line1 { get; set; }

    public string? Line2 { get; set; }

    public string? City { get; set; }

    public string? Region { get; set; }

    public string? PostalCode { get; set; }

    /// <summary>ISO-2 country code.</summary>
    public string? CountryCode { get; set; }
}
