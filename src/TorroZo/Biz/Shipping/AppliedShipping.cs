namespace TorroZo.Biz.Shipping;

/// <summary>The shipping method chosen for an order, the rate it resolved to and where that rate came from.</summary>
public class AppliedShipping
{
    public string? ShippingMethodId { get; set; }

    public string MethodType { get; set; } = string.Empty;

    public string MethodName { get; set; } = string.Empty;

    public decimal ResolvedRate { get; set; }

    public bool IsFreeShipping { get; set; }

    public bool FreeThresholdApplied { get; set; }

    public string? ZoneId { get; set; }

    public ShippingRateSource RateSource { get; set; }

    public bool IsTaxable { get; set; }

    public string? WeightUnit { get; set; }
}
