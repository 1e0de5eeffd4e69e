namespace TorroZo.Biz.Tax;

/// <summary>Whether prices include tax.</summary>
public enum TaxPricingMode
{
    Exclusive,
    Inclusive
}
