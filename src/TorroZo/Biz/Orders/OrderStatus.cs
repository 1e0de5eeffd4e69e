namespace TorroZo.Biz.Orders;

/// <summary>Where an order stands in its lifecycle.</summary>
public enum OrderStatus
{
    Pending,
    Paid,
    Fulfilled,
    Canceled
}
