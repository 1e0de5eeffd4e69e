namespace TorroZo.Biz.Orders;

/// <summary>A discount taken off an order.</summary>
public class OrderDiscount
{
    public decimal Amount { get; set; }
}
