using TorroZo.Biz.Shipping;

namespace TorroZo.Common.Platform.Biz.Shipping;

/// <summary>The shipping methods a query found.</summary>
public class ShippingMethodCollection : List<ShippingMethod>
{
    public ShippingMethodCollection(IEnumerable<ShippingMethod> methods) : base(methods)
    {
    }
}
