/*
 * Records the chosen rate on a shipment with the same carrier, service, amount, Incoterm, duty and
 * tax fields a RateQuote carries, plus when it was quoted.
 */
namespace TorroZo.Biz.Shipping;

/// <summary>The rate chosen for a shipment, as it was quoted.</summary>
public class ShippingRateSnapshot
{
    public string CarrierCode { get; set; } = string.Empty;

    public string ServiceCode { get; set; } = string.Empty;

    public string MethodName { get; set; } = string.Empty;

    /// <summary>
    /// Amount is in the units of Currency below, so the two must be read together.
    /// </summary>
    public decimal Amount { get; set; }

    public string Currency { get; set; } = string.Empty;

    public RateSource Source { get; set; }

    public Incoterm? Incoterm { get; set; }

    public decimal? QuotedDuties { get; set; }

    public decimal? QuotedTaxes { get; set; }

    public DateTime QuotedAt { get; set; }
}
