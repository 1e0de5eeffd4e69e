namespace TorroZo.Biz.Tax;

/// <summary>
/// A tax rate (a fraction, 0.20 = 20 %) for one tax class in a country, optionally a region and a
/// postal-code pattern (a regular expression), in force from one date to another, both inclusive.
/// </summary>
public class TaxRate
{
    public bool IsActive { get; set; }

    public TaxClass TaxClass { get; set; }

    public string CountryCode { get; set; } = string.Empty;

    public string? RegionCode { get; set; }

    public string? PostalCodePattern { get; set; }

    public DateTime EffectiveFrom { get; set; }

    public DateTime? EffectiveTo { get; set; }

    public decimal Rate { get; set; }
}
