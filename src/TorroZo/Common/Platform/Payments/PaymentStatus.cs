namespace TorroZo.Common.Platform.Payments;

/// <summary>Where a gateway transaction stands.</summary>
public enum PaymentStatus
{
    Pending,
    Approved,
    Failed,
    Refunded
}
