namespace TorroZo.Common.Platform.Payments;

/// <summary>One charge to make: the amount, the customer and the (tokenised) payment method to charge.</summary>
public class PaymentRequest
{
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "GBP";
    public string? PaymentMethodId { get; set; }
    public string CustomerId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, string> Metadata { get; set; } = [];
}
