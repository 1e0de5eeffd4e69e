namespace TorroZo.Common.Platform.Payments;

/// <summary>A charge to put through a payment gateway.</summary>
public class PaymentRequest
{
    public decimal Amount { get; set; }

    public string Currency { get; set; } = "GBP";

    /// <summary>The tokenised payment method to charge.</summary>
    public string? PaymentMethodId { get; set; }

    public string CustomerId { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public Dictionary<string, string> Metadata { get; set; } = [];
}
