namespace TorroZo.DTOs.Finance;

/// <summary>A refund or complaint on a promotion sale's order: channel, sub-source, product, order, event type (Refund/Complaint/PartialRefund), variant and when.</summary>
public class CommissionEscalationEventDto
{
    public string Channel { get; set; } = string.Empty;
    public string SubSource { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string? VariantId { get; set; }
    public DateTime? OccurredAt { get; set; }
}
