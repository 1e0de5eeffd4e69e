namespace TorroZo.Common.Platform.Payments;

/// <summary>What the gateway answered to a charge or refund.</summary>
public class PaymentResult
{
    public bool IsSuccess { get; set; }
    public string TransactionId { get; set; } = string.Empty;
    public PaymentStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
}
