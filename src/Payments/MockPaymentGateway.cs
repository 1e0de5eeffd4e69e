/*
 * Simulates a payment gateway without calling anything external: each operation waits a short
 * fixed delay, logs its inputs and builds its result locally. Payments succeed at random, refunds
 * always succeed, and status lookups are decided only from the prefix of the id they are given. No
 * transaction is stored, so a status check cannot reflect what actually happened to a payment. The
 * random generator is the only state kept between calls.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Payments;

namespace TorroZo.Services.Platform.Payments;

public class MockPaymentGateway : IPaymentGateway , IOEliteService
{
    private readonly ILogger<MockPaymentGateway> _logger;
    private readonly Random _random = new();
    
    public MockPaymentGateway(ILogger<MockPaymentGateway> logger)
    {
        _logger = logger;
    }
    
    public async Task<PaymentResult> ProcessPaymentAsync(PaymentRequest request)
    {
        await Task.Delay(100); // Simulate network call
        
        // The "N" format writes the GUID as 32 hex digits without hyphens. The mock_txn_ prefix is
        // what GetPaymentStatusAsync later matches on.
        var transactionId = $"mock_txn_{Guid.NewGuid():N}";
        // NextDouble returns a value in [0, 1), so a draw of 0.42 approves the payment and 0.93
        // fails it.
        var success = _random.NextDouble() < 0.9; // 90% success rate for testing
        
        _logger.LogInformation("Mock payment processing: Amount={Amount} {Currency}, Success={Success}, TxnId={TransactionId}", 
            request.Amount, request.Currency, success, transactionId);
        
        return new PaymentResult
        {
            IsSuccess = success,
            TransactionId = transactionId,
            Status = success ? PaymentStatus.Approved : PaymentStatus.Failed,
            ErrorMessage = success ? null : "Mock payment failure for testing",
            Metadata = new Dictionary<string, string>
            {
                ["gateway"] = "mock",
                ["processed_at"] = DateTime.UtcNow.ToString("O")
            }
        };
    }
    
    public async Task<PaymentResult> RefundPaymentAsync(string transactionId, decimal amount, string reason = null)
    {
        await Task.Delay(50); // Simulate network call
        
        // The mock_refund_ prefix makes GetPaymentStatusAsync report Refunded for this id.
        var refundTransactionId = $"mock_refund_{Guid.NewGuid():N}";
        
        _logger.LogInformation("Mock refund processing: OriginalTxn={OriginalTransaction}, Amount={Amount}, Reason={Reason}", 
            transactionId, amount, reason);
        
        return new PaymentResult
        {
            IsSuccess = true, // Mock refunds always succeed
            TransactionId = refundTransactionId,
            Status = PaymentStatus.Refunded,
            Metadata = new Dictionary<string, string>
            {
                ["gateway"] = "mock",
                ["original_transaction"] = transactionId,
                ["refund_reason"] = reason ?? "No reason provided",
                ["processed_at"] = DateTime.UtcNow.ToString("O")
            }
        };
    }
    
    /// <summary>
    /// The status is inferred rather than looked up: a payment that came back Failed still has a
    /// mock_txn_ id and is reported as Approved here.
    /// </summary>
    public async Task<PaymentStatus> GetPaymentStatusAsync(string transactionId)
    {
        await Task.Delay(25); // Simulate network call
        
        // Mock status check - derived from the transaction id prefix
        if (transactionId.StartsWith("mock_txn_"))
            return PaymentStatus.Approved;
        
        if (transactionId.StartsWith("mock_refund_"))
            return PaymentStatus.Refunded;
            
        // Any id without either mock prefix falls through to Failed.
        return PaymentStatus.Failed;
    }
}
