namespace TorroZo.Biz.Shipping;

/// <summary>How a shipping method prices an order.</summary>
public enum ShippingMethodType
{
    Flat,
    FreeOverAmount,
    ByWeight,
    Zone,
    Carrier
}
