namespace TorroZo.Common.Platform.Biz.Shipping;

/// <summary>A query for shipping methods; with no criteria it lists them all.</summary>
public class ShippingMethodQuery
{
}
