using TorroZo.Data.Platform;

namespace TorroZo.Biz.Orders;

/// <summary>A stored order; the cache strategy keys and times it by this type.</summary>
public class Order : BaseEntity
{
    public string OrderNumber { get; set; } = string.Empty;

    public string? CustomerId { get; set; }

    public string? CustomerFirstName { get; set; }

    public string? CustomerLastName { get; set; }

    public new OrderStatus Status { get; set; }

    public decimal TotalAmount { get; set; }

    public List<OrderItem> Items { get; set; } = [];
}
