namespace TorroZo.Biz.OmniChannel;

/// <summary>A shipping provider's rate card: a base rate plus a rate per kilogram, for the countries it ships to.</summary>
public class ShippingProvider : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>ISO country codes, compared exactly.</summary>
    public List<string> SupportedCountries { get; set; } = [];

    public decimal BaseRate { get; set; }

    public decimal RatePerKg { get; set; }

    public bool IsActive { get; set; } = true;
}
