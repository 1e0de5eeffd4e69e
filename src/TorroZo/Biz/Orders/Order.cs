using System.Text.Json.Serialization;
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

    /// <summary>The same value as <see cref="Status"/>, under the name some callers read.</summary>
    [JsonIgnore]
    public OrderStatus OrderStatus { get => Status; set => Status = value; }

    /// <summary>When the order was placed: its <see cref="BaseEntity.CreatedAt"/>, under the name some callers read.</summary>
    [JsonIgnore]
    public DateTime OrderDate { get => CreatedAt; set => CreatedAt = value; }

    public decimal TotalAmount { get; set; }

    public List<OrderItem> Items { get; set; } = [];
}
