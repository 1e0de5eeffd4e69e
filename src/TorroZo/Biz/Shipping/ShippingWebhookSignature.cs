namespace TorroZo.Biz.Shipping;

/// <summary>The replay key of a carrier webhook delivery already processed.</summary>
public class ShippingWebhookSignature : BaseEntity
{
    public string CarrierCode { get; set; } = string.Empty;

    public string ReplayKey { get; set; } = string.Empty;

    public DateTime ProcessedAtUtc { get; set; }
}
