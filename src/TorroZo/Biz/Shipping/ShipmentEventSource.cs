namespace TorroZo.Biz.Shipping;

/// <summary>How a tracking event arrived.</summary>
public enum ShipmentEventSource
{
    Poll,
    Webhook
}
