namespace TorroZo.Biz.Orders;

/// <summary>A fee added to an order.</summary>
public class OrderFee
{
    public decimal Amount { get; set; }
}
