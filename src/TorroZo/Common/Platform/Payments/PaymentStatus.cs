namespace TorroZo.Common.Platform.Payments;

/// <summary>The status of a payment at a gateway.</summary>
public enum PaymentStatus
{
    Pending,
    Approved,
    Failed,
    Refunded
}
