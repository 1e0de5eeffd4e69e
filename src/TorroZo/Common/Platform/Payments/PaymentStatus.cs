namespace TorroZo.Common.Platform.Payments;

/// <summary>Where a payment stands.</summary>
public enum PaymentStatus
{
    Pending,
    Approved,
    Failed,
    Refunded
}
