namespace TorroZo.Biz.Tax;

/// <summary>A merchant's tax settings: rounding, pricing, and the flat rate and fee of simple mode.</summary>
public class TaxProfile
{
    public TaxRoundingMode RoundingMode { get; set; }

    public TaxPricingMode PricingMode { get; set; }

    /// <summary>Simple mode's tax rate as a fraction (0.20 = 20 %).</summary>
    public decimal SimpleTaxRate { get; set; }

    public decimal SimpleShippingFee { get; set; }

    public bool ShippingTaxable { get; set; }
}
