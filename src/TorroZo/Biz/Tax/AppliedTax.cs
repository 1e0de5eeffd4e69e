namespace TorroZo.Biz.Tax;

/// <summary>The tax computed for one order line, with the rate, class and jurisdiction it came from.</summary>
public class AppliedTax
{
    public TaxJurisdictionSnapshot JurisdictionSnapshot { get; set; } = new();

    public bool IsInclusive { get; set; }

    public TaxClass TaxClass { get; set; }

    public decimal RateApplied { get; set; }

    public decimal TaxableAmount { get; set; }

    public decimal TaxAmount { get; set; }

    public string? ExemptionReason { get; set; }
}
