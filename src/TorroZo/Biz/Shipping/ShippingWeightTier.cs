namespace TorroZo.Biz.Shipping;

/// <summary>The rate of a by-weight method for weights from <see cref="MinWeight"/> up to, not including, <see cref="MaxWeight"/>.</summary>
public class ShippingWeightTier
{
    public decimal MinWeight { get; set; }

    public decimal MaxWeight { get; set; }

    public decimal Rate { get; set; }

    /// <summary>The weight unit, e.g. "kg".</summary>
    public string? Unit { get; set; }
}
