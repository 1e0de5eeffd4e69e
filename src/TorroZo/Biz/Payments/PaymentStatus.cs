namespace TorroZo.Biz.Payments;

/// <summary>Where a payment stands: pending, then completed or failed; a completed one may be refunded.</summary>
public enum PaymentStatus
{
    Pending,
    Completed,
    Failed,
    Refunded
}
