namespace TorroZo.Common.Platform.Payments;

/// <summary>A card processor: takes payments, refunds them, and reports a transaction's status.</summary>
public interface IPaymentGateway
{
    Task<PaymentResult> ProcessPaymentAsync(PaymentRequest request);

    Task<PaymentResult> RefundPaymentAsync(string transactionId, decimal amount, string? reason = null);

    Task<PaymentStatus> GetPaymentStatusAsync(string transactionId);
}
