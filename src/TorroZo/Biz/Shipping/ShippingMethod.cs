namespace TorroZo.Biz.Shipping;

/// <summary>A way a merchant ships orders, priced flat, free over an amount, by weight, by zone or by carrier.</summary>
public class ShippingMethod : BaseEntity
{
    public bool IsActive { get; set; }

    public string Name { get; set; } = string.Empty;

    public ShippingMethodType Type { get; set; }

    /// <summary>The zones the method is limited to; empty for every zone.</summary>
    public List<DbObjectId> ZoneIds { get; set; } = [];

    public decimal FreeOverSubtotal { get; set; }

    public decimal FlatRate { get; set; }

    public List<ShippingWeightTier> WeightTiers { get; set; } = [];
}
