namespace TorroZo.Biz.Shipping;

/// <summary>Where an order's shipping rate came from.</summary>
public enum ShippingRateSource
{
    Synthesized,
    AggregatorApi,
    ZoneRate
}
