using TorroZo.Biz.Payments;

namespace TorroZo.DTOs.Payments;

/// <summary>A new payment for an order; it starts Pending.</summary>
public class PaymentCreateDto
{
    public string? OrderId { get; set; }

    public string? CustomerId { get; set; }

    public decimal Amount { get; set; }

    public Payment ToEntity() => new()
    {
        OrderId = OrderId,
        CustomerId = CustomerId,
        Amount = Amount,
        Status = PaymentStatus.Pending
    };
}
