using TorroZo.Biz.Payments;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Payments;

namespace TorroZo.Services.Platform.Biz.Payments;

/// <summary>
/// Service layer for payment lifecycle operations.
/// Implements the full payment state machine: pending → completed/failed → refunded.
/// </summary>
public class PaymentService : IScopedService, IOEliteService
{
    private readonly IPaymentDomainRepository _repository;

    public PaymentService(IPaymentDomainRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Create a new payment record from a create DTO.
    /// </summary>
    public async Task<Payment?> CreateAsync(PaymentCreateDto dto)
    {
        var payment = dto.ToEntity();
        return await _repository.CreateAsync(payment);
    }

    /// <summary>
    /// Get a payment by its ID.
    /// </summary>
    public async Task<Payment?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>
    /// List payments with optional pagination and filters.
    /// </summary>
    public async Task<List<Payment>> ListAsync(int page = 1, int pageSize = 20, string? orderId = null, string? customerId = null)
    {
        return await _repository.ListAsync(page, pageSize, orderId, customerId);
    }

    /// <summary>
    /// Get the latest payment for an order.
    /// </summary>
    public async Task<Payment?> GetByOrderIdAsync(string orderId)
    {
        return await _repository.GetByOrderIdAsync(orderId);
    }

    /// <summary>
    /// Process payment: update status to completed or failed.
    /// Can only be called on pending payments.
    /// </summary>
    public async Task<Payment?> ProcessPaymentAsync(string paymentId, PaymentProcessDto dto)
    {
        // A null return covers two cases: the payment is unknown, or it is no longer Pending. The
        // caller cannot tell them apart.
        var payment = await _repository.GetByIdAsync(paymentId);
        if (payment == null)
            return null;

        // Cannot process non-pending payments
        if (payment.Status != PaymentStatus.Pending)
            return null;

        // Update with gateway response
        payment.Status = string.IsNullOrEmpty(dto.GatewayError) ? PaymentStatus.Completed : PaymentStatus.Failed;
        payment.TransactionId = dto.TransactionId;
        payment.GatewayReference = dto.GatewayReference;
        // An empty error string is stored as null, so a completed payment never carries an error
        // value.
        payment.GatewayError = string.IsNullOrEmpty(dto.GatewayError) ? null : dto.GatewayError;
        
        if (payment.Status == PaymentStatus.Completed)
            payment.PaidAt = DateTime.UtcNow;
        else
            payment.FailedAt = DateTime.UtcNow;

        // The return value of UpdateAsync is ignored. The mutated payment is returned even if
        // persisting it did not succeed.
        await _repository.UpdateAsync(payment);
        return payment;
    }

    /// <summary>
    /// Refund a completed payment.
    /// Can only refund payments with completed status.
    /// </summary>
    public async Task<Payment?> RefundPaymentAsync(string paymentId)
    {
        var payment = await _repository.GetByIdAsync(paymentId);
        if (payment == null)
            return null;

        // Can only refund completed payments
        if (payment.Status != PaymentStatus.Completed)
            return null;

        // Only Completed can become Refunded, so a payment is refunded at most once.
        payment.Status = PaymentStatus.Refunded;
        payment.RefundedAt = DateTime.UtcNow;

        await _repository.UpdateAsync(payment);
        return payment;
    }

    /// <summary>
    /// Handle webhook from payment gateway to sync status.
    /// </summary>
    public async Task<Payment?> HandleWebhookAsync(string paymentId, string status, string? transactionId = null, string? gatewayReference = null, string? gatewayError = null)
    {
        // Webhooks move only a Pending payment to Completed or Failed. Any other parsed status, or
        // a payment that is not Pending, leaves the fields unchanged, but the record is still
        // written back.
        var payment = await _repository.GetByIdAsync(paymentId);
        if (payment == null)
            return null;

        // Parse status
        if (!Enum.TryParse<PaymentStatus>(status, ignoreCase: true, out var parsedStatus))
            return null;

        // Update payment status
        if (parsedStatus == PaymentStatus.Completed && payment.Status == PaymentStatus.Pending)
        {
            payment.Status = PaymentStatus.Completed;
            // A null id or reference from the gateway keeps the value already stored, so a partial
            // callback does not wipe earlier data.
            payment.TransactionId = transactionId ?? payment.TransactionId;
            payment.GatewayReference = gatewayReference ?? payment.GatewayReference;
            payment.PaidAt = DateTime.UtcNow;
        }
        else if (parsedStatus == PaymentStatus.Failed && payment.Status == PaymentStatus.Pending)
        {
            payment.Status = PaymentStatus.Failed;
            payment.GatewayError = gatewayError;
            payment.FailedAt = DateTime.UtcNow;
        }

        await _repository.UpdateAsync(payment);
        return payment;
    }
}
