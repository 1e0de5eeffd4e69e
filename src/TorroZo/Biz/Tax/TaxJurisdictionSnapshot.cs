namespace TorroZo.Biz.Tax;

/// <summary>The jurisdiction a tax was computed for.</summary>
public class TaxJurisdictionSnapshot
{
    public string CountryCode { get; set; } = string.Empty;

    public string? RegionCode { get; set; }

    public string? PostalCode { get; set; }
}
