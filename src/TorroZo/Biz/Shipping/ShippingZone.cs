namespace TorroZo.Biz.Shipping;

/// <summary>
/// A shipping zone within a country, narrowed by region codes or postal-code prefixes, with its
/// base rate and rate per unit of weight.
/// </summary>
public class ShippingZone : BaseEntity
{
    public bool IsActive { get; set; }

    public string CountryCode { get; set; } = string.Empty;

    public List<string> PostalCodePrefixes { get; set; } = [];

    public List<string> RegionCodes { get; set; } = [];

    public decimal BaseRate { get; set; }

    public decimal RatePerWeight { get; set; }

    public bool Free { get; set; }

    /// <summary>The weight unit, e.g. "kg".</summary>
    public string? WeightUnit { get; set; }
}
