namespace TorroZo.Biz.Payments;

/// <summary>A stored payment; the cache strategy keys and times it by this type.</summary>
public class Payment : BaseEntity
{
    public string? OrderId { get; set; }

    public string? CustomerId { get; set; }

    public decimal Amount { get; set; }

    public new PaymentStatus Status { get; set; }

    public string? TransactionId { get; set; }

    public string? GatewayReference { get; set; }

    public string? GatewayError { get; set; }

    public DateTime? PaidAt { get; set; }

    public DateTime? FailedAt { get; set; }

    public DateTime? RefundedAt { get; set; }
}
