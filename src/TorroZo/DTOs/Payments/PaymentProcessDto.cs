namespace TorroZo.DTOs.Payments;

/// <summary>What the gateway answered for a payment; an error marks it failed.</summary>
public class PaymentProcessDto
{
    public string? TransactionId { get; set; }

    public string? GatewayReference { get; set; }

    public string? GatewayError { get; set; }
}
