namespace TorroZo.Biz.Apex;

/// <summary>An Apex webhook delivery that could not be applied, kept as received for an operator.</summary>
public class ApexWebhookDeadLetter : BaseEntity
{
    public string DeliveryId { get; set; } = string.Empty;

    public string EventType { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public string Payload { get; set; } = string.Empty;

    public bool Resolved { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
